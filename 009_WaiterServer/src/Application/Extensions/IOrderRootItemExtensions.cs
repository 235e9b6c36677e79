/*
 * Produces display text for order cooking items: the product name, taken from the primary
 * component for compound items, optionally followed by the item id.
 */
using System;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Waiter.Shared.Domain.OrderAggregate;
using WaiterServer.Shared.Models;

namespace WaiterServer.Application.Extensions
{
    public static class IOrderRootItemExtensions
    {
        /// <summary>
        /// Only compound and product items are handled; any other IOrderCookingItem throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string GetProductName(this IOrderCookingItem cookingItem) =>
            cookingItem switch
            {
                IOrderCompoundItem compound => compound.PrimaryComponent.Product.Name,
                IOrderProductItem product => product.Product.Name,
                _ => throw new ArgumentOutOfRangeException(nameof(cookingItem))
            };
        
        /// <summary>
        /// Example: a product item named Soup gives "Soup (", then the item id, then ")".
        /// </summary>
        public static string GetNameAndId(this IOrderCookingItem item)
        {
            return $"{GetProductName(item)} ({item.Id})";
        }
    }
}
