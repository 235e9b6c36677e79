/*
 * Implements the payment-processor contract for Card5 payments made from the Waiter app. A payment
 * goes through PaySilently. It first rejects orders that already hold a payment whose additional
 * data is Card51PaymentItemAdditionalData. It then reads the wallets the caller placed in the
 * payment data context as JSON and passes them, with the sum and the order and transaction ids, to
 * an ICard5PosServer resolved from a fresh DI scope. Failures on that path are logged and surfaced
 * as PaymentActionFailedException. The static GetPaymentTypes lists payment types registered under
 * this processor's key, and Dispose releases whatever handle was assigned to
 * RegistrationDisposable.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System;
using Waiter.Shared.Resources;
using WaiterServer.Infrastructure.Logging;
using Microsoft.Extensions.DependencyInjection;
using Arbus.Network;
using Brarovo.Front.Api.Data.Card;
using WaiterServer.Application.Features.Card.Wallets2.DTOs;
using WaiterServer.Application.Integrations.Card5.Entities;
using WaiterServer.Application.Integrations.Card5.Responses;
using WaiterServer.Infrastructure.Servers.Card5;
using Brarovo.Front.Api;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.Integrations.Card5.Endpoints;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Exceptions;

namespace WaiterServer.Application.Integrations.Card5;

[Singleton]
public partial class Card5PaymentProcessor : IPaymentProcessor, IDisposable
{
    /// <summary>
    /// Root provider kept because the class is a singleton while ICard5PosServer is transient;
    /// PayOrderOnPosServer creates a scope on it for each payment.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly IOperationService _operationService;
    private readonly ILogger<Card5PaymentProcessor> _logger;
    /// <summary>
    /// GetPaymentTypes keeps only payment types whose system key equals this value, and
    /// PaymentSystemKey returns it.
    /// </summary>
    public const string Card5PaymentKey = "iikoCard5 (iikoWaiter)";
    public const string Card5PaymentName = "Card5 (Waiter)";

    /// <summary>
    /// Assigned from outside the class; Dispose releases it when set and does nothing while it is
    /// still null.
    /// </summary>
    public IDisposable RegistrationDisposable { get; set; }

    public Card5PaymentProcessor(IServiceProvider services,
                                 IOperationService operationService)
    {
        _services = services;
        _operationService = operationService;
        _logger = LogHost.GetLogger<Card5PaymentProcessor>();
    }

    public string PaymentSystemKey => Card5PaymentKey;

    public string PaymentSystemName => Card5PaymentName;

    /// <summary>
    /// Reports that a silent payment is possible for every sum, order and context, without
    /// inspecting them.
    /// </summary>
    public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
    {
        return true;
    }

    public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
        throw new NotImplementedException();
    }

    public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
    {
        _logger.LogInformation("Emergency cancel {sum} payment (transaction {id}) for order {id}", sum, transactionId, orderId);
        throw new NotImplementedException();
    }

    public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
        return false;
    }

    public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
        // Reduces the payment item to its type id and forwards to the overload that takes the id.
        Pay(sum, order, paymentItem.Type.Id, transactionId, pointOfSale, cashier, operationService, printer, viewManager, context);
    }

    public void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
        throw new NotImplementedException();
    }

    public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
    {
        // Passes on only the order id and the item's type id, so the silent path works on ids
        // alone.
        PaySilently(sum, order.Id, paymentItem.Type.Id, transactionId, pointOfSale, cashier, printer, context);
    }

    public void PaySilently(decimal sum, Guid orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
    {
        _logger.LogInformation("Pay order {id} silently. Sum {sum}. (transaction {id})", orderId, sum, transactionId);
        try
        {
            // The check runs before anything is sent to the POS server, so a mixed payment is
            // rejected before any wallet is charged.
            EnsureNoNativeCard5PaymentItems(orderId, paymentTypeId);

            PayOrderOnPosServer(sum, orderId, transactionId, context);
        }
        catch (Exception ex)
        {
            // Any failure, including one already of type PaymentActionFailedException, is logged
            // with the full exception and rethrown as a new PaymentActionFailedException carrying
            // only the message, so callers see a single exception type.
            _logger.LogError(ex, "Pay order {id} silently failed.", orderId);
            throw new PaymentActionFailedException(ex.Message);
        }
    }

    /// <summary>
    /// Unlike system processor, we don't allow paying with iikoCard5.1 and Card5 (Waiter) simultaneously.
    /// </summary>
    public void EnsureNoNativeCard5PaymentItems(Guid orderId, Guid paymentTypeId)
    {
        // Reads the order through the processor's own operation service, not one passed by the
        // caller; the first matching payment decides the outcome.
        var iikoCard51Payment = _operationService.GetOrderById(orderId).Payments.FirstOrDefault(x => x.AdditionalData is Card51PaymentItemAdditionalData);

        if (iikoCard51Payment is not null)
        {
            // The type being added is looked up only for its name, which fills the first
            // placeholder of the message; the existing payment's type name fills the second.
            var paymentType = _operationService.GetPaymentTypeById(paymentTypeId);
            throw new PaymentActionFailedException(string.Format(
                Translate.TheUseOfPaymentTypeTogetherWithIsProhibited,
                paymentType.Name,
                iikoCard51Payment.Type.Name));
        }
    }


    /// <summary>
    /// Sends the payment to the POS server using the wallet list that the caller serialized into
    /// the payment data context.
    /// </summary>
    public void PayOrderOnPosServer(decimal sum, Guid orderId, Guid transactionId, IPaymentDataContext context)
    {
        // The scope lives until the method returns, so the server and its dependencies are
        // disposed after the payment finishes or fails.
        using var scope = _services.CreateScope();
        var _card5Server = scope.ServiceProvider.GetRequiredService<ICard5PosServer>();

        // A crutch to deserialize wallets.
        var customData = JsonSerializer.Deserialize<List<CachedWallet>>(context.GetCustomData() ?? string.Empty, GlobalJsonSerializerOptions.Options);

        // The custom data is expected to be a JSON array of wallets; an array with no entries
        // leaves nothing to charge, and the payment fails.
        if (customData.Any())
        {
            // Blocks on the async call because the processor contract is synchronous; GetResult
            // rethrows the original exception rather than an AggregateException, so PaySilently
            // logs and wraps the real error.
            _card5Server.PayOrder(sum, orderId, transactionId, customData)
                        .GetAwaiter()
                        .GetResult();
        }
        else
        {
            throw new PaymentActionFailedException("Unable to process payment: Waiter (Card5) payment items' custom data not found.");
        }
    }

    public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
    }

    public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
    {
        // Drops the order id and forwards to the overload that takes none.
        this.ReturnPaymentWithoutOrder(sum, paymentTypeId, pointOfSale, cashier, printer, viewManager);
    }

    public void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
    {
        throw new NotImplementedException();
    }

    public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
        // Data collection is refused for every order; the message tells the user the type may only
        // be used within the Waiter app.
        throw new PaymentActionFailedException("Payment type may only be used within Waiter app.");
    }

    public void OnPaymentAdded(IOrder order,
                               IPaymentItem paymentItem,
                               IUser cashier,
                               IOperationService operationService,
                               IReceiptPrinter printer,
                               IViewManager viewManager,
                               IPaymentDataContext context)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Static and read through PluginContext.Operations, so it works without an instance; it
    /// returns the payment types whose system key equals Card5PaymentKey.
    /// </summary>
    public static IEnumerable<IPaymentType> GetPaymentTypes()
    {
        return PluginContext.Operations.GetPaymentTypes().Where(x => PluginContext.Operations.GetPaymentSystemKey(x) == Card5PaymentKey);
    }

    public void Dispose()
    {
        RegistrationDisposable?.Dispose();
    }
}
