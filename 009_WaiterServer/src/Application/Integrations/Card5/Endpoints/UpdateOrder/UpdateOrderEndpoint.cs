/*
 * Sends the current state of an order to v1/updateOrder and reads back a loyalty result, with a
 * two-second timeout. Only the order id is stored. The order is fetched from the host operations
 * each time the Order property of RequestDto is read. Non-deleted items are flattened into one
 * list of OrderItem: product items first, then compound items, each followed directly by its
 * modifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Serialization;
using Arbus.Network;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.Integrations.Card5.Entities;
using Waiter.Shared.Network.DTO;

namespace WaiterServer.Application.Integrations.Card5.Endpoints.UpdateOrder;

/// <summary>
/// Обновление данных по заказу для карты 5
/// </summary>
public sealed class UpdateOrderEndpoint : ApiEndpoint<UpdateOrderEndpoint.ResponseDto>
{
    private Guid orderId;

    public UpdateOrderEndpoint(Guid orderId) : base(HttpMethod.Post, "v1/updateOrder") => this.orderId = orderId;
    
    public override TimeSpan Timeout => TimeSpan.FromSeconds(2);
    
    public override HttpContent CreateContent()
    {
        // Order is computed on every read, so the data sent reflects the host state when the body
        // is built, not when the endpoint was created.
        return this.ToJson(new CardRequestDto(new RequestDto(orderId)));
    }
    
    public class RequestDto
    {
        /// <summary>
        /// Just the id is kept; all order data is fetched lazily through GetCardOrder.
        /// </summary>
        private Guid orderId;
        
        public RequestDto(Guid orderId)
        {
            this.orderId = orderId;
        }

        /// <summary>
        /// Заказ
        /// </summary>
        public Order Order => GetCardOrder(orderId);

        #region Private methods

        /// <summary>
        /// PointOfSaleGroupName comes from the host terminals group, not from the order, and
        /// OrderTypeId is null when the order has no type.
        /// </summary>
        private static Order GetCardOrder(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            return new Order
            {
                Id = order.Id,
                Items = GetOrderItems(order.Items.ToList()).ToList(),
                Number = order.Number,
                CloseTime = order.CloseTime,
                OpenTime = order.OpenTime,
                OrderTypeId = order.OrderType?.Id,
                PointOfSaleGroupName = PluginContext.Operations.GetHostTerminalsGroup().Name
            };
        }

        private static IEnumerable<OrderItem> GetOrderItems(List<IOrderRootItem> items)
        {
            // Deleted root items are dropped before the split by type; items that are neither
            // product nor compound items are left out.
            var itemsWithoutRemoved = items.Where(x => !x.Deleted).ToList();
            // Product items come before compound items whatever their original order, e.g. a
            // compound A listed before a product B yields B, B's modifiers, A, A's modifiers.
            return GetCommonOrderItems(itemsWithoutRemoved.OfType<IOrderProductItem>())
                .Concat(GetCompoundOrderItems(itemsWithoutRemoved.OfType<IOrderCompoundItem>()));
        }

        /// <summary>
        /// This iterator is lazy, and each product item is immediately followed by its assigned
        /// modifiers, so in this sequence a modifier sits right after its parent.
        /// </summary>
        private static IEnumerable<OrderItem> GetCommonOrderItems(IEnumerable<IOrderProductItem> items)
        {
            foreach (var item in items)
            {
                yield return CreateOrderItem(item);
                foreach (var modifier in item.AssignedModifiers)
                {
                    yield return CreateModifier(item, modifier);
                }
            }
        }

        /// <summary>
        /// Same layout for compound items, but their modifiers come from GetModifiers rather than
        /// AssignedModifiers.
        /// </summary>
        private static IEnumerable<OrderItem> GetCompoundOrderItems(IEnumerable<IOrderCompoundItem> compoundItems)
        {
            foreach (var item in compoundItems)
            {
                yield return CreateOrderItem(item);
                foreach (var modifier in item.GetModifiers())
                {
                    yield return CreateModifier(item, modifier);
                }
            }
        }

        /// <summary>
        /// A missing category or comment becomes an empty string; Sum takes the item cost and
        /// SumAfterDiscount its result sum.
        /// </summary>
        private static OrderItem CreateOrderItem(IOrderProductItem orderItem) =>
            new()
            {
                Id = orderItem.Id,
                Amount = orderItem.Amount,
                ProductCode = orderItem.Product.Number,
                ProductName = orderItem.Product.Name,
                ProductCategory = orderItem.Product.Category?.Name ?? string.Empty,
                Comment = orderItem.Comment?.Comment ?? string.Empty,
                PrintTime = orderItem.PrintTime,
                Sum = orderItem.Cost,
                SumAfterDiscount = orderItem.ResultSum
            };

        /// <summary>
        /// Code, name and category come from the product of the primary component, and both sums
        /// from GetCost and GetResultSum.
        /// </summary>
        private static OrderItem CreateOrderItem(IOrderCompoundItem orderItem) =>
            new()
            {
                Id = orderItem.Id,
                Amount = orderItem.Amount,
                ProductCode = orderItem.PrimaryComponent.Product.Number,
                ProductName = orderItem.PrimaryComponent.Product.Name,
                ProductCategory = orderItem.PrimaryComponent.Product.Category?.Name ?? string.Empty,
                Comment = orderItem.Comment?.Comment ?? string.Empty,
                PrintTime = orderItem.PrintTime,
                Sum = orderItem.GetCost(),
                SumAfterDiscount = orderItem.GetResultSum()
            };
        
        /// <summary>
        /// A modifier takes the print time of its parent item, which is passed in for that purpose,
        /// and its Comment stays null, unlike items, where it defaults to empty.
        /// </summary>
        private static OrderItem CreateModifier(IOrderRootItem orderItem, IOrderModifierItem modifier) =>
            new()
            {
                Id = modifier.Id,
                Amount = modifier.Amount,
                ProductCode = modifier.Product.Number,
                ProductName = modifier.Product.Name,
                ProductCategory = modifier.Product.Category?.Name ?? string.Empty,
                PrintTime = orderItem.PrintTime,
                Sum = modifier.Cost,
                SumAfterDiscount = modifier.ResultSum
            };

        #endregion
    }
    
    public sealed class ResponseDto
    {
        /// <summary>
        /// Maps the reply key loyatyResult, spelled as it appears in the JSON, onto LoyaltyResult.
        /// </summary>
        [JsonPropertyName("loyatyResult")]
        public LoyaltyResult LoyaltyResult { get; set; }
    }
}
