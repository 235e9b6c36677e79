using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Polly;
using WaiterServer.Infrastructure.ExternalOperations;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Waiter.Shared.Domain.OrderPaymentAggregate;

namespace WaiterServer.Application.PreviewFeatures.V9PreviewActions.V9Preview7Actions
{
    /// <summary>
    /// Front API operations for a preview API level, covering fiscal cheques before payment,
    /// skipping marking-code scans and payment with an optional electronic receipt.
    /// </summary>
    public class V9Preview7Actions : PreviewActions, IPreviewFeatures
    {
        public void TryPrintFiscalChequeIfNeeded(Guid orderId, Guid userId)
        {
            TryExecutePreviewAction(() =>
            {
                _logger.LogInformation("Try Print Fiscal Cheque for order {OrderId}", orderId);

                // An order that is already fiscalized, or whose section has the setting off, needs
                // nothing, so the method returns quietly.
                if (!FiscalChequeRequired(orderId))
                {
                    return;
                }

                // The cheque must not be printed while the order still has to be split before
                // payment, so this case throws instead of printing.
                if (OrderSplitRequired(orderId))
                {
                    throw new InvalidOperationException("Attempt to print fiscal cheque before order split");
                }

                PrintFiscalCheque(orderId, userId);
            });
        }

        public bool FiscalChequeRequired(Guid orderId)
        {
            return TryExecutePreviewAction(() =>
            {
                var order = PluginContext.Operations.GetOrderById(orderId);
                // Only the first table's section decides. An order with no tables yields false.
                // A section of null counts as disabled.
                var isFiscalChequeBeforePaymentEnabled = order.Tables.FirstOrDefault()?.RestaurantSection
                    ?.FiscalChequeBeforePaymentEnabled;

                return isFiscalChequeBeforePaymentEnabled is true && !order.IsFiscalizedBeforePayment;
            }, false);
        }

        private static bool OrderSplitRequired(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            var result = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
            return result.CheckSplitRequiredResult == CheckSplitRequiredResult.SplitRequired;
        }

        private static void PrintFiscalCheque(Guid orderId, Guid userId)
        {
            WrapPaymentException(() =>
            {
                // The remote terminal is tried first. Local printing runs only when the remote
                // call returns false.
                if (!TryRemotePrintFiscalCheque(orderId, userId))
                {
                    LocalPrintFiscalCheque(orderId, userId);
                }
            });
        }

        private static bool TryRemotePrintFiscalCheque(Guid orderId, Guid userId)
        {
            var remoteOperation = new PrintFiscalChequeOperation();
            return remoteOperation.ExecuteRemotely((orderId, userId), PluginContext.Operations);
        }

        private static void LocalPrintFiscalCheque(Guid orderId, Guid userId)
        {
            _logger.LogInformation("Printing fiscal cheque locally");
            var order = PluginContext.Operations.GetOrderById(orderId);
            var user = PluginContext.Operations.GetUserById(userId);
            // The credential is obtained for the given user, so the cheque is printed on that
            // user's behalf.
            var credential = PluginContext.Operations.AuthenticateByUser(user, userId);
            // Passing ignoreCashMachineErrors as true asks the API to go on despite cash machine
            // errors.
            PluginContext.Operations.PrintFiscalChequeBeforePaymentOrder(order, ignoreCashMachineErrors: true,
                credential, null);
        }

        public bool IsFiscalChequeBeforePaymentEnabled(Guid sectionId)
        {
            return TryExecutePreviewAction(() =>
            {
                var section = PluginContext.Operations.TryGetRestaurantSectionById(sectionId);
                return section?.FiscalChequeBeforePaymentEnabled is true;
            }, false);
        }

        public bool IsFiscalizedBeforePayment(Guid orderId)
        {
            return TryExecutePreviewAction(() =>
            {
                var order = PluginContext.Operations.GetOrderById(orderId);
                return order.IsFiscalizedBeforePayment;
            }, false);
        }

        public void TrySkipScanningMarkingCodes(Guid orderId)
        {
            TryExecutePreviewAction(() =>
            {
                _logger.LogInformation("Try to skip scanning marking codes");
                // An EntityModifiedException means the order changed under the edit. The whole
                // read-edit-submit cycle is rerun up to 3 more times, and each rerun reads the
                // order again.
                Policy.Handle<EntityModifiedException>()
                    .Retry(3)
                    .Execute(() => SkipScanningMarkingCodes(orderId));
            });
        }

        private static void SkipScanningMarkingCodes(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            // This query is lazy, so the filter runs while the loop walks it, against the order
            // read just above.
            var orderItemsToSkip = order.Items.OfType<IOrderProductItem>().Where(NeedToSkipScanning);
            var editSession = PluginContext.Operations.CreateEditSession();

            foreach (var orderItem in orderItemsToSkip)
            {
                editSession.SkipScanningOrderItemMarkingCode(order, orderItem);
            }

            // Nothing is submitted when no item qualified, so no authentication takes place for an
            // empty edit.
            if (!editSession.HasChanges)
            {
                return;
            }

            var credential = PluginContext.Operations.AuthenticateByPin("<FRONT_PIN_CODE>");
            PluginContext.Operations.SubmitChanges(editSession, credential);
        }

        private static bool NeedToSkipScanning(IOrderProductItem orderItem)
        {
            // Deleted items are excluded, and so are items that already carry a mark.
            if (orderItem.Deleted || !string.IsNullOrEmpty(orderItem.CommodityMark))
            {
                return false;
            }

            var markingCodeInfo = orderItem.Product.OuterEconomicActivityNomenclatureCode;
            // Both flags must be true. A product with no nomenclature code (null) is never
            // skipped.
            return markingCodeInfo is { IsMarked: true, AllowSkipMarkScan: true };
        }

        /// <summary>
        /// Returns true only when payment finished without throwing. Any failure the wrapper
        /// catches comes back as false.
        /// </summary>
        public bool TryPayOrder(Guid orderId, Guid userId, EReceipt eReceipt)
        {
            return TryExecutePreviewAction(() =>
            {
                PayOrder(orderId, userId, eReceipt);
                return true;
            }, false);
        }

        private static void PayOrder(Guid orderId, Guid userId, EReceipt eReceipt)
        {
            WrapPaymentException(() =>
            {
                var order = PluginContext.Operations.GetOrderById(orderId);
                var user = PluginContext.Operations.GetUserById(userId);
                var credential = PluginContext.Operations.AuthenticateByUser(user, userId);
                PluginContext.Operations.PayOrder(order, ignoreCashMachineErrors: true, credential, CreateChequeAdditionalInfo(eReceipt));
            });
        }

        /// <summary>
        /// The same as TryPayOrder, except that it pays with the given payment type and sum on the
        /// user.
        /// </summary>
        public bool TryPayOutOnUser(Guid orderId, Guid userId, Guid paymentTypeId, decimal sum, EReceipt eReceipt)
        {
            return TryExecutePreviewAction(() =>
            {
                PayOutOnUser(orderId, userId, paymentTypeId, sum, eReceipt);
                return true;
            }, false);
        }

        private static void PayOutOnUser(Guid orderId, Guid userId, Guid paymentTypeId, decimal sum, EReceipt eReceipt)
        {
            WrapPaymentException(() =>
            {
                var order = PluginContext.Operations.GetOrderById(orderId);
                var user = PluginContext.Operations.GetUserById(userId);
                var credential = PluginContext.Operations.AuthenticateByUser(user, userId);
                var paymentType = PluginContext.Operations.GetPaymentTypeById(paymentTypeId);
                PluginContext.Operations.PayOrderAndPayOutOnUser(order, ignoreCashMachineErrors: true, paymentType, sum, credential, CreateChequeAdditionalInfo(eReceipt));
            });
        }

        private static ChequeAdditionalInfo CreateChequeAdditionalInfo(EReceipt? eReceipt)
        {
            // The first argument is true exactly when no phone or e-mail was given, so a printed
            // cheque is used only when there is no e-receipt contact.
            return new ChequeAdditionalInfo(
                !HasDataForEReceipt(eReceipt),
                FormatPhoneNumberForEReceipt(eReceipt?.PhoneNumber),
                eReceipt?.EmailAddress,
                null,
                null,
                false);
        }

        private static bool HasDataForEReceipt(EReceipt? eReceipt)
        {
            if (eReceipt == null)
            {
                return false;
            }

            // An empty string still counts as data here, because only null is treated as absent.
            return eReceipt.PhoneNumber is not null || eReceipt.EmailAddress is not null;
        }

        private static string? FormatPhoneNumberForEReceipt(string? phone)
        {
            // Only spaces and hyphens are removed. For example, "+7 912-345-67 89" becomes
            // "+79123456789". Brackets and other characters are kept.
            return phone?.Replace(" ", string.Empty).Replace("-", string.Empty);
        }
    }
}
