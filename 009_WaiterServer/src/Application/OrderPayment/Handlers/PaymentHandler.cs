/*
 * Drives order payment: PayOrder runs the pre-payment checks, replaces the order's payment items
 * with those from the request, and then performs the payment. GetPaymentItemsForOrder and
 * DoPayment are virtual, so subclasses can change which items are stored and how payment happens.
 * Payment items and e-receipt contact data are kept in order external data under two fixed keys.
 * They are read back to fill payment type sums, the checkout summary and the payment-screen cheque
 * info. Payment paths first offer the work to preview features and use the standard operation only
 * when those decline. The SBP methods return a payment link and a logo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.OperationContexts;
using PaymentTypeKind = Brarovo.Front.Api.Data.Payments.PaymentTypeKind;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.Factories;
using WaiterServer.Application.LoyaltySystems;
using WaiterServer.Application.OrderPayment.Exceptions;
using WaiterServer.Application.OrderPayment.Extensions;
using WaiterServer.Application.OrderPayment.Handlers;
using WaiterServer.Application.Orders;
using WaiterServer.Application.PreviewFeatures;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.ExternalOperations;
using WaiterServer.Domain.Models;

namespace WaiterServer.Application.OrderPayment.Handlers
{
    public partial class PaymentHandler : IPaymentHandler
    {
        private readonly IOrderEditorFactory _orderEditorFactory;
        private readonly IPreviewFeatures _previewFeatures;
        private readonly ILoyaltySystem _loyaltySystem;

        /// <summary>
        /// Key for the stored copy of payment items. ReplacePaymentItems writes it,
        /// DeletePaymentItems removes it, and GetOrderPaymentItemsFromExternalData reads it.
        /// </summary>
        private const string _externalDataPaymentItemsKey = "iikowaiter5.paymentItems";
        /// <summary>
        /// Key for e-receipt contact data. SaveOrderPayment writes it, and checkout and
        /// payment-screen preparation read it.
        /// </summary>
        private const string _externalDataEReceiptKey = "iikowaiter.ereceipt";

        protected readonly WaiterServerConfig _settings;

        public PaymentHandler(IOperationService operations, WaiterServerConfig settings,
            IOrderEditorFactory orderEditorFactory, IPreviewFeatures previewFeatures, ILoyaltySystem loyaltySystem)
        {
            _orderEditorFactory = orderEditorFactory;
            _previewFeatures = previewFeatures;
            _loyaltySystem = loyaltySystem;
            _settings = settings;
            _operations = operations;
        }

        public void PayOrder(PluginOrder order, ICredentials credentials, OrderPaymentDataRequestDto payment)
        {
            // The checks and printing run before the payment items are replaced, so a pending
            // fiscal cheque stops the call before the items change.
            BeforeDoPayment(order, credentials);
            ReplacePaymentItems(order, _operations, credentials, GetPaymentItemsForOrder(payment));
            DoPayment(order, credentials, payment);
        }

        private void BeforeDoPayment(PluginOrder order, ICredentials credentials)
        {
            // Throws before any printing or stopping of services when a fiscal cheque is still
            // required for the order.
            if (_previewFeatures.FiscalChequeRequired(order.Id))
            {
                throw new InvalidOperationException("Attempt to pay order before printing fiscal cheque");
            }

            _previewFeatures.TrySkipScanningMarkingCodes(order.Id);

            // The editor is created for the same order and credentials, then prints items not yet
            // printed and stops services that were started.
            var editor = _orderEditorFactory.Create(order, credentials);
            editor.PrintNotPrintedItems();
            editor.StopAllStartedServices();
        }

        protected virtual IReadOnlyList<PaymentItem> GetPaymentItemsForOrder(OrderPaymentDataRequestDto payment)
        {
            return payment.AddedPayments.Select(x => PaymentItemFactory.Create(x, _operations, _loyaltySystem)).ToList();
        }

        protected virtual void DoPayment(PluginOrder order, ICredentials credentials, OrderPaymentDataRequestDto payment)
        {
            // Cash is rejected only when the config disables cash payment types and some payment
            // already on the order is of cash kind. The check reads the order's payments, not the
            // request.
            if (order.FrontOrder.Payments.Any(x => x.Type.Kind == PaymentTypeKind.Cash) && _settings.Payment.CashPaymentTypesEnabled == false)
            {
                throw new InvalidOperationException("Cash payment is forbidden");
            }
            // When the preview feature handles payment and returns true, the standard pay
            // operation is not called.
            if (_previewFeatures.TryPayOrder(order.Id, _operations.GetUser(credentials).Id, payment.EReceiptDestinations))
            {
                return;
            }
            _operations.PayOrder(order.FrontOrder, true, credentials, CreateChequeAdditionalInfo(payment.EReceiptDestinations));
        }

        public void ReplacePaymentItems(PluginOrder order, IOperationService operations, ICredentials credentials,
            IReadOnlyList<PaymentItem> paymentItems)
        {
            // All steps run in one edit session that takes effect on Submit: the items are saved
            // to external data, the existing payment items are deleted, and the new ones are
            // added. Because of the delete, a repeated call replaces the items rather than
            // appending to them.
            operations
                .CreateOrderEditSession(order, credentials)
                .SaveOrderExternalData(_externalDataPaymentItemsKey, paymentItems)
                .DeletePaymentItems()
                .AddPaymentItems(paymentItems)
                .Submit();
        }

        public void DeletePaymentItems(PluginOrder order, IOperationService operations, ICredentials credentials)
        {
            // Reverses ReplacePaymentItems: it clears both the payment items and their stored copy
            // in one submitted session.
            operations
                .CreateOrderEditSession(order, credentials)
                .DeletePaymentItems()
                .DeleteOrderExternalData(_externalDataPaymentItemsKey)
                .Submit();
        }

        public void SaveOrderPayment(PluginOrder pluginOrder, ICredentials credentials, OrderPaymentDataRequestDto payment)
        {
            // Uses every added payment without the subclass filter and does not pay. It only
            // stores the items and the e-receipt data for later.
            var paymentItems = payment.AddedPayments.Select(x => PaymentItemFactory.Create(x, _operations, _loyaltySystem)).ToList();

            ReplacePaymentItems(pluginOrder, _operations, credentials, paymentItems);

            SaveEReceipt(pluginOrder, payment.EReceiptDestinations);
        }

        public void PrepareNavigatingToPaymentScreenContext
               (IOrder order, INavigatingToPaymentScreenOperationContext context)
        {
            var eReceipt = GetEReceipt(order);

            // Cheque info is set only when the stored e-receipt has a phone or an email; otherwise
            // the context gets null.
            context.ChequeAdditionalInfo = HasDataForEReceipt(eReceipt)
                ? new ChequeAdditionalInfo(false, FormatPhoneNumberForEReceipt(eReceipt?.PhoneNumber), eReceipt?.EmailAddress, null)
                : null;
        }

        public static ChequeAdditionalInfo CreateChequeAdditionalInfo(EReceipt eReceipt)
        {
            // skipPaymentByPhone is true when there is neither a phone nor an email, including
            // when eReceipt is null. The phone loses its spaces and hyphens, so "+7 999-123-45-67"
            // becomes "+79991234567".
            return new ChequeAdditionalInfo(
                                    skipPaymentByPhone: !HasDataForEReceipt(eReceipt),
                                    phone: FormatPhoneNumberForEReceipt(eReceipt?.PhoneNumber),
                                    email: eReceipt?.EmailAddress);
        }

        /* 
         * phpne != null or email != null условие для включения принудительной оплаты через электронный
         * чек 
         */
        private static bool HasDataForEReceipt(EReceipt eReceipt) => eReceipt?.PhoneNumber != null || eReceipt?.EmailAddress != null;

        /* 
         * s8 v7 требует формат +7(999)9999999
         * s9 v8 требует чистый номер 
         */
        private static string FormatPhoneNumberForEReceipt(string phone) => phone?.Replace(" ", string.Empty).Replace("-", string.Empty);

        public IReadOnlyList<PaymentTypeV0> GetAvailablePaymentTypes(IOrder order)
        {
            var paymentTypes = _operations.GetSupportedPaymentTypes(_loyaltySystem);

            var paymentItems = GetOrderPaymentItemsFromExternalData(order);

            // Every supported type is listed, and its Sum comes from the first stored item with
            // the same type id, or zero. With stored card 300, the card type gets Sum 300 and all
            // other types get 0.
            return paymentTypes.Select(x => new PaymentTypeV0(x.Id, x.Name, x.Kind)
            {
                Sum = paymentItems.FirstOrDefault(i => i.PaymentType.Id == x.Id)?.Sum ?? decimal.Zero
            }).ToList();
        }

        public OrderCheckout GetOrderCheckout(PluginOrder order)
        {
            order.ForceUpdate(null);
            // The checkout combines available types with stored sums, the prepayment, discount,
            // full and result sums, and the stored e-receipt.
            return new OrderCheckout(order.Id, order.FrontOrder.Number, GetAvailablePaymentTypes(order.FrontOrder).ToList(),
                                     order.GetPrepayment(), order.Order.DiscountsSum, order.FrontOrder.FullSum,
                                     order.FrontOrder.ResultSum, GetEReceipt(order.FrontOrder));
        }

        public List<PaymentItem> GetOrderPaymentItemsFromExternalData(IOrder order)
        {
            // Returns an empty list instead of null when nothing is stored, so callers can
            // enumerate the result directly.
            return _operations.GetOrderExternalData<List<PaymentItem>>(order, _externalDataPaymentItemsKey) ??
                   new List<PaymentItem>();
        }

        private void SaveEReceipt(PluginOrder order, EReceipt eReceiptDto)
        {
            _operations.SaveOrderExternalData(order, _externalDataEReceiptKey, eReceiptDto);
        }

        private EReceipt GetEReceipt(IOrder order) => _operations.GetOrderExternalData<EReceipt>(order, _externalDataEReceiptKey);

        public string GetSbpPaymentUri(IOrder order)
        {
            // Exactly one SBP payment must be on the order; none and more than one raise different
            // exceptions that carry the order id.
            var sbpPaymentItems = order.Payments.Where(x => _operations.IsSbpPaymentType(x.Type)).ToList();
            if (sbpPaymentItems.Count == 0)
                throw new NoSbpPaymentItemsException(order.Id);
            if (sbpPaymentItems.Count > 1)
                throw new MoreThanOneSbpPaymentItemException(order.Id);
            // A null result becomes an empty string. A string that parses as an absolute URI is
            // returned in Uri's normalized form; any other string is returned as received.
            var paymentUri = new GetSbpPaymentUrlOperation().Execute(order.Id, _operations) ?? string.Empty;
            return Uri.TryCreate(paymentUri, UriKind.Absolute, out var uri)
               ? uri.ToString()
               : paymentUri;
        }
        
        /// <summary>
        /// A null logo result also maps to an empty string.
        /// </summary>
        public string GetSbpPaymentLogo() => new GetSbpLogoOperation().Execute(string.Empty, _operations) ?? string.Empty;

    }
}
