/*
 * Handles payment when the request holds a cash item whose type is among the types allowed to pay
 * out on a user. Such an item is kept out of the order's stored payment items and is settled
 * through a pay-out-on-user operation instead. The base PayOrder flow calls
 * GetPaymentItemsForOrder to store the remaining items, then calls DoPayment, which rebuilds the
 * items from the request and either falls back to the base payment or sends the cash sum to
 * PayOrderOnUser. Both overrides use GetCashPaymentItem, so the item that is removed is the same
 * one that is paid out.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.Extensions;
using WaiterServer.Domain.Models;
using WaiterServer.Application.Factories;
using WaiterServer.Application.LoyaltySystems;
using WaiterServer.Application.Orders;
using WaiterServer.Application.PreviewFeatures;
using WaiterServer.Infrastructure.ConfigJson;

namespace WaiterServer.Application.OrderPayment.Handlers
{
    public sealed class PayOutOnUserPaymentHandler : PaymentHandler
    {
        private readonly IPreviewFeatures _previewFeatures;
        private readonly ILoyaltySystem _loyaltySystem;
        public PayOutOnUserPaymentHandler(IOperationService operations, WaiterServerConfig settings,
            IOrderEditorFactory orderEditorFactory, IPreviewFeatures previewFeatures, ILoyaltySystem loyaltySystem)
            : base(operations, settings, orderEditorFactory, previewFeatures, loyaltySystem)
        {
            _previewFeatures = previewFeatures;
            _loyaltySystem = loyaltySystem;
        }

        protected override IReadOnlyList<PaymentItem> GetPaymentItemsForOrder(OrderPaymentDataRequestDto payment)
        {

            // Items are built from every added payment, and the matching cash item is then dropped
            // by equality. With cash 500 and card 300 in the request, only the card 300 item is
            // written to the order.
            var paymentItems = payment.AddedPayments.Select(x => PaymentItemFactory.Create(x, _operations, _loyaltySystem)).ToList();

            var cashPaymentItem = GetCashPaymentItem(_operations, paymentItems);

            return paymentItems
                          .Where(x => !x.Equals(cashPaymentItem))
                          .ToList();
        }


        protected override void DoPayment(PluginOrder order, ICredentials credentials,
            OrderPaymentDataRequestDto payment)
        {
            var paymentItems = payment
                                        .AddedPayments
                                        .Select(x => PaymentItemFactory.Create(x, _operations, _loyaltySystem)).ToList();

            var cashPaymentItem = GetCashPaymentItem(_operations, paymentItems);

            // With no matching cash item, the order goes through the base cash-permission check
            // and the standard pay operation.
            if (cashPaymentItem == null)
            {
                base.DoPayment(order, credentials, payment);
            }
            else
            {
                PayOrderOnUser(order, credentials, cashPaymentItem, payment);
            }
        }

        public void PayOrderOnUser(PluginOrder order, ICredentials credentials,
            PaymentItem cashPaymentItem, OrderPaymentDataRequestDto payment)
        {
            // A preview feature may carry out the pay-out itself; when it reports success, the
            // standard operation is skipped.
            if (_previewFeatures.TryPayOutOnUser(order.Id, _operations.GetUser(credentials).Id, cashPaymentItem.PaymentType.Id,
                                                  cashPaymentItem.Sum, payment.EReceiptDestinations))
            {
                return;
            }
            // The payment type is resolved again by id through the operation service. The order is
            // then paid, and the cash sum is paid out on the user given by the credentials, with
            // cheque info built from the e-receipt data.
            var paymentType = _operations.GetPaymentTypeById(cashPaymentItem.PaymentType.Id);
            _operations.PayOrderAndPayOutOnUser(order.FrontOrder, true, paymentType,
                                          cashPaymentItem.Sum, credentials, CreateChequeAdditionalInfo(payment.EReceiptDestinations));
        }

        private static PaymentItem GetCashPaymentItem(IOperationService operations, IReadOnlyList<PaymentItem> paymentItems)
        {
            var cashTypes = operations.GetPaymentTypesToPayOutOnUser().Where(x => x.Kind == Brarovo.Front.Api.Data.Payments.PaymentTypeKind.Cash);

            // SingleOrDefault yields null when no item has an allowed cash type and throws
            // InvalidOperationException when two or more do, so a request can route at most one
            // cash item this way.
            return paymentItems.SingleOrDefault(i => cashTypes.Any(t => t.Id == i.PaymentType.Id));
        }
    }
}
