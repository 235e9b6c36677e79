/*
 * Links split orders through order external data: a child stores its parent's id, and a parent
 * stores the list of its child ids. GetAllLinkedOrders resolves any order to its parent chain. For
 * a child it climbs to the parent and recurses; for an order with no parent it yields the stored
 * child ids. The results are lazy iterators, so each enumeration reads the stored data again.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Application.Extensions;
using WaiterServer.Domain.Models;

namespace WaiterServer.Application.OrderPayment.Extensions
{
    public static class OrderSplitOperationServiceExtensions
    {
        private const string _childOrdersKey = "child-orders";
        private const string _parentOrderIdKey = "parent-order-id";

        public static void SetParentOrder(this IOperationService operationService, PluginOrder childOrder, Guid parentOrderId)
        {
            operationService.SaveOrderExternalData(childOrder, _parentOrderIdKey, parentOrderId);
        }

        public static void SetChildOrders(this IOperationService operationService, PluginOrder parentOrder, IReadOnlyList<Guid> childOrdersIds)
        {
            operationService.SaveOrderExternalData(parentOrder, _childOrdersKey, childOrdersIds);
        }

        public static IEnumerable<Guid> GetAllLinkedOrders(this IOperationService operationService, IOrder order)
        {
            var parentOrderId = operationService.GetParentOrderId(order);

            // An empty id is treated as "no parent", meaning this order is the root of the split.
            if (parentOrderId == Guid.Empty)
            {
                foreach (var orderId in operationService.EnumerateChildOrders(order))
                {
                    yield return orderId;
                }
            }
            else
            {
                // Recurses from the parent, so the result is the parent's child list, which may
                // include the starting order. The parent's own id is not yielded.
                foreach (var orderId in operationService.GetAllLinkedOrders(operationService.GetOrderById(parentOrderId)))
                {
                    yield return orderId;
                }
            }
        }

        private static IEnumerable<Guid> EnumerateChildOrders(this IOperationService operationService, IOrder order)
        {
            var parentOrderId = operationService.GetParentOrderId(order);

            if (parentOrderId == Guid.Empty)
            {
                // Yields the ids stored on this order under the child-orders key.
                foreach (var orderId in operationService.GetChildOrders(order))
                {
                    yield return orderId;
                }
            }
            else
            {
                foreach (var orderId in operationService.GetAllLinkedOrders(operationService.GetOrderById(parentOrderId)))
                {
                    yield return orderId;
                }
            }
        }

        public static Guid GetParentOrderId(this IOperationService operationService, IOrder childOrder)
        {
            return operationService.GetOrderExternalData<Guid>(childOrder, _parentOrderIdKey);
        }

        public static IReadOnlyList<Guid> GetChildOrders(this IOperationService operationService, IOrder parentOrder)
        {
            // When no list is stored, an empty array is returned so callers enumerate nothing.
            return operationService.GetOrderExternalData<IReadOnlyList<Guid>>(parentOrder, _childOrdersKey) ?? Array.Empty<Guid>();
        }
    }
}
