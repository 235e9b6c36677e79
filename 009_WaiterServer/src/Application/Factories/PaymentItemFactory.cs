/*
 * Turns a payment item DTO into a domain PaymentItem by matching its payment type id against the
 * types the loyalty system supports.
 */
using System.Linq;
using Brarovo.Front.Api;
using WaiterServer.Application.LoyaltySystems;
using WaiterServer.Application.OrderPayment.Extensions;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Network.DTO;

namespace WaiterServer.Application.Factories
{
    public static class PaymentItemFactory
    {
        public static PaymentItem Create(PaymentItemDto paymentItemDto, IOperationService operations, ILoyaltySystem loyaltySystem)
        {
            var supportedPaymentTypes = operations.GetSupportedPaymentTypes(loyaltySystem);

            // First throws InvalidOperationException when no supported type has the requested id.
            return new PaymentItem(paymentItemDto.Amount, supportedPaymentTypes.First(x => x.Id == paymentItemDto.PaymentType));
        }
    }
}
