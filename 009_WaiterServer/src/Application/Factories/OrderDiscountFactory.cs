/*
 * Turns an applied front discount into an OrderDiscount keyed by the Id of its discount type.
 */
using System;
using Brarovo.Front.Api.Data.Orders;
using Waiter.Shared.Domain.OrderAggregate;

namespace WaiterServer.Application.Factories
{
    public static class OrderDiscountFactory
    {
        public static OrderDiscount Create(IAppliedDiscountItem appliedDiscount)
        {
            return Create(appliedDiscount.DiscountSum, appliedDiscount.Discount.DiscountType.Id);
        }

        private static OrderDiscount Create(decimal sum, Guid discountId)
        {
            // The sum is negated, so a discount of 150 is stored as -150.
            return new OrderDiscount(sum * -1, discountId);
        }
    }
}
