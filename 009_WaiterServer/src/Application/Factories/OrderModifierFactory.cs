/*
 * Converts a front-end order modifier into the domain OrderModifier, building the modifier's
 * product without sections.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Waiter.Shared.Domain.OrderAggregate;

namespace WaiterServer.Application.Factories
{
    public static class OrderModifierFactory
    {
        /// <summary>
        /// When the amount depends on the parent, it is divided by the parent item's amount and
        /// truncated to int. For example, 4 on a parent of 2 gives 2, and 3 on a parent of 2 gives
        /// 1. A missing product group leaves ModifierGroupFixedId at its default.
        /// </summary>
        public static OrderModifier Create(IOrderModifierItem frontModifier, IOrderCookingItem orderCookingItem, IOperationService operationService) =>
            new OrderModifier(frontModifier.Id, ProductFactory.Create(frontModifier.Product, operationService, includeSections: false), amount: (int)(frontModifier.AmountIndependentOfParentAmount ? frontModifier.Amount : frontModifier.Amount / orderCookingItem.Amount), frontModifier.AmountIndependentOfParentAmount)
                {
                   Price = frontModifier.Price,
                   Cost = frontModifier.Cost,
                   ModifierGroupFixedId = frontModifier.ProductGroup?.Id ?? default,
                   Deleted = frontModifier.Deleted
                };
    }
}
