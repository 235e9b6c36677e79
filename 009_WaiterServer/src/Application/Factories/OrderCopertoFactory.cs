/*
 * Builds an OrderCoperto from a front order product item, copying its Id, product, cooking and
 * serving times, status and deletion flag.
 */
using System;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Waiter.Shared.Domain.OrderAggregate;

namespace WaiterServer.Application.Factories
{
    public static class OrderCopertoFactory
    {
        public static OrderCoperto Create(IOrderProductItem item, IOperationService operations)
        {
            // The product is built with false as the third argument, the same value OrderFactory
            // passes for service items.
            return new OrderCoperto(item.Id, ProductFactory.Create(item.Product, operations, false)
            ) {
                Amount = Convert.ToInt32(item.Amount),
                PrintTime = item.PrintTime,
                CookingStartTime = item.CookingStartTime,
                CookingFinishTime = item.CookingFinishTime,
                ServeTime = item.ServeTime,
                Status = item.Status,
                Deleted = item.Deleted
            };
        }
    }
}
