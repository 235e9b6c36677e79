/*
 * Implements the preview order operations against the front API reached through
 * PluginContext.Operations, loading orders, users and sections by id on each call. Every public
 * method runs inside TryExecutePreviewAction, so a MissingMemberException or FileNotFoundException
 * from a front that lacks these members is logged and becomes a no-op or a false result. Printing
 * a fiscal cheque first checks that the order needs one and needs no split, then tries a remote
 * operation and falls back to a local print. Payments build a ChequeAdditionalInfo from the
 * optional e-receipt contacts and run inside WrapPaymentException.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Polly;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Data.Payments;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using WaiterServer.Application.DependencyInjection;
using WaiterServer.Infrastructure.ExternalOperations;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application.PreviewFeatures;

[Transient(typeof(IPreviewFeatures))]
public partial class V9Preview4Features : IPreviewFeatures
{
    private readonly ILogger<V9Preview4Features> _logger = LogHost.GetLogger<V9Preview4Features>();

    /// <summary>
    /// A pending split throws InvalidOperationException; TryExecutePreviewAction does not catch
    /// that type, so it reaches the caller instead of being logged.
    /// </summary>
    public void TryPrintFiscalChequeIfNeeded(Guid orderId, Guid userId) => TryExecutePreviewAction(() =>
    {
        _logger.LogInformation("Try Print Fiscal Cheque for order {OrderId}", orderId);
        
        if (!FiscalChequeRequired(orderId))
        {
            return;
        }

        if (OrderSplitRequired(orderId))
        {
            throw new InvalidOperationException("Attempt to print fiscal cheque before order split");
        }

        PrintFiscalCheque(orderId, userId);
    });

    public bool FiscalChequeRequired(Guid orderId) => TryExecutePreviewAction(() =>
    {
        var order = PluginContext.Operations.GetOrderById(orderId);
        // Only the section of the first table is consulted; an order with no tables gives a null
        // section and therefore no cheque.
        var restaurantSection =  order.Tables.FirstOrDefault()?.RestaurantSection;
        // Comparing with true turns a null section into false; a cheque is required only when the
        // section enables it and the order is not yet fiscalized.
        return restaurantSection?.FiscalChequeBeforePaymentEnabled == true
               && !order.IsFiscalizedBeforePayment;
    }, false);
    /// <summary>
    /// Any split-check result other than SplitRequired counts as no split needed.
    /// </summary>
    private static bool OrderSplitRequired(Guid orderId)
    {
        var order = PluginContext.Operations.GetOrderById(orderId);
        return PluginContext.Operations.NeedToSplitOrderBeforePayment(order)
            .CheckSplitRequiredResult == CheckSplitRequiredResult.SplitRequired;
    }
    /// <summary>
    /// The remote attempt comes first; the local print runs only when ExecuteRemotely returns
    /// false.
    /// </summary>
    private void PrintFiscalCheque(Guid orderId, Guid userId) => WrapPaymentException(() =>
    {
        if (!TryRemotePrintFiscalCheque(orderId, userId))
        {
            LocalPrintFiscalCheque(orderId, userId);
        }
    });

    private static bool TryRemotePrintFiscalCheque(Guid orderId, Guid userId)
    {
        return new PrintFiscalChequeOperation().ExecuteRemotely((orderId, userId), PluginContext.Operations);
    }

    /// <summary>
    /// Authenticates as the given user so the print runs under that user's credentials.
    /// </summary>
    private void LocalPrintFiscalCheque(Guid orderId, Guid userId)
    {
        _logger.LogInformation("Printing fiscal cheque locally");
        var order = PluginContext.Operations.GetOrderById(orderId);
        var user = PluginContext.Operations.GetUserById(userId);
        var credentials = PluginContext.Operations.AuthenticateByUser(user, userId);

        PluginContext.Operations
            .PrintFiscalChequeBeforePaymentOrder(order, true, credentials, printedChequeAdditionalInfo: null);
    }

    public bool IsFiscalChequeBeforePaymentEnabled(Guid sectionId) => TryExecutePreviewAction(() =>
    {
        var restaurantSection = PluginContext.Operations.TryGetRestaurantSectionById(sectionId) ;
        return restaurantSection?.FiscalChequeBeforePaymentEnabled == true;
    }, false);

    public bool IsFiscalizedBeforePayment(Guid orderId) =>
        TryExecutePreviewAction(() => PluginContext.Operations.GetOrderById(orderId).IsFiscalizedBeforePayment,
            defaultValue: false);

    /// <summary>
    /// Returns defaultValue only for MissingMemberException or FileNotFoundException, which are
    /// logged as the front not supporting the operation; every other exception propagates.
    /// </summary>
    private T TryExecutePreviewAction<T>(Func<T> action, T defaultValue)
    {
        try
        {
            return action.Invoke();
        }
        catch (Exception e) when (e is MissingMemberException or System.IO.FileNotFoundException)
        {
            _logger.LogInformation("Front is not supported this operations");
            return defaultValue;
        }
    }

    /// <summary>
    /// Void counterpart with the same two swallowed exception types, so the caller cannot tell
    /// whether the action ran.
    /// </summary>
    private void TryExecutePreviewAction(Action action)
    {
        try
        {
            action.Invoke();
        }
        catch (Exception e) when (e is MissingMemberException or System.IO.FileNotFoundException)
        {
            _logger.LogInformation("Front is not supported this operations");
        }
    }

    public void TrySkipScanningMarkingCodes(Guid orderId) => TryExecutePreviewAction(() =>
    {
        _logger.LogInformation("Try to skip scanning marking codes");
        
        // SkipScanningMarkingCodes reloads the order on each attempt, so an
        // EntityModifiedException is retried with fresh data; retryCount 3 allows at most four
        // attempts before the exception escapes.
        var skipScanningPolicy = Policy
            .Handle<EntityModifiedException>()
            .Retry(retryCount: 3);
        skipScanningPolicy.Execute(() => SkipScanningMarkingCodes(orderId));
    });

    private static void SkipScanningMarkingCodes(Guid orderId)
    {
        var order = PluginContext.Operations.GetOrderById(orderId);

        var editableItems = order
            .Items
            .OfType<IOrderProductItem>()
            .Where(NeedToSkipScanning);

        // All qualifying items go into one edit session so they are submitted together.
        var editSession = PluginContext.Operations.CreateEditSession();
        foreach (var item in editableItems)
        {
            editSession.SkipScanningOrderItemMarkingCode(order, item);
        }

        // When no item qualified, nothing is submitted and no authentication happens.
        if (editSession.HasChanges is false)
        {
            return;
        }

        // Changes are submitted under credentials from a fixed PIN, not under the calling user.
        var credentials = PluginContext.Operations.AuthenticateByPin("<system-user-pin>");
        PluginContext.Operations.SubmitChanges(editSession, credentials);
    }

    /// <summary>
    /// An item qualifies only if it is not deleted, has no commodity mark yet, and its product code
    /// is marked and allows skipping the scan; a null code fails the pattern and gives false.
    /// </summary>
    private static bool NeedToSkipScanning(IOrderProductItem orderItem)
    {
        if (orderItem.Deleted || string.IsNullOrEmpty(orderItem.CommodityMark) is false)
        {
            return false;
        }

        var code = orderItem.Product.OuterEconomicActivityNomenclatureCode;
        return code is {IsMarked: true, AllowSkipMarkScan: true};
    }

    /// <summary>
    /// Returns true once payment completes and false when the front lacks the members; any other
    /// exception is not caught here.
    /// </summary>
    public bool TryPayOrder(Guid orderId, Guid userId, EReceipt? eReceipt)
        => TryExecutePreviewAction(() =>
        {
            PayOrder(orderId, userId, eReceipt);
            return true;
        }, false);

    private static void PayOrder(Guid orderId, Guid userId, EReceipt? eReceipt)
        => WrapPaymentException(() =>
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            var user = PluginContext.Operations.GetUserById(userId);
            var credentials = PluginContext.Operations.AuthenticateByUser(user, userId);

            PluginContext.Operations.PayOrder(
                order,
                repeatIfAlreadyPaid: true,
                credentials,
                additionalInfo: CreateChequeAdditionalInfo(eReceipt));
        });

    /// <summary>
    /// Same result rules as TryPayOrder, for the variant that also takes a payment type and sum.
    /// </summary>
    public bool TryPayOutOnUser(Guid orderId, Guid userId, Guid paymentTypeId,
        decimal sum, EReceipt? eReceipt)
        => TryExecutePreviewAction(() =>
        {
            PayOutOnUser(orderId, userId, paymentTypeId, sum, eReceipt);
            return true;
        }, false);

    private static void PayOutOnUser(Guid orderId, Guid userId, Guid paymentTypeId,
        decimal sum, EReceipt? eReceipt)
        => WrapPaymentException(() =>
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            var user = PluginContext.Operations.GetUserById(userId);
            var credentials = PluginContext.Operations.AuthenticateByUser(user, userId);
            var paymentType = PluginContext.Operations.GetPaymentTypeById(paymentTypeId);

            PluginContext.Operations.PayOrderAndPayOutOnUser(
                order,
                repeatIfAlreadyPaid: true,
                paymentType,
                sum,
                credentials,
                additionalInfo: CreateChequeAdditionalInfo(eReceipt));
        });

    /// <summary>
    /// Example: a receipt with only PhoneNumber "12 34-56" gives payFiscalReceiptImmediately false,
    /// phoneNumber "123456" and a null email; a null receipt gives true and both contacts null.
    /// </summary>
    private static ChequeAdditionalInfo CreateChequeAdditionalInfo(EReceipt? eReceipt)
        => new(payFiscalReceiptImmediately: !HasDataForEReceipt(eReceipt),
            phoneNumber: FormatPhoneNumberForEReceipt(eReceipt?.PhoneNumber),
            emailAddress: eReceipt?.EmailAddress);

    /// <summary>
    /// Only null is tested, so an empty string still counts as contact data.
    /// </summary>
    private static bool HasDataForEReceipt(EReceipt? eReceipt)
        => eReceipt?.PhoneNumber is not null || eReceipt?.EmailAddress is not null;

    /// <summary>
    /// Removes only spaces and hyphens; any other characters are kept as given.
    /// </summary>
    private static string? FormatPhoneNumberForEReceipt(string? phone) => phone?.Replace(" ", string.Empty).Replace("-", string.Empty);
}
