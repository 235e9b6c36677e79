/*
 * Builds domain OrderProduct objects from front-end order items. One overload handles a single
 * product item, and the other handles a compound item made of a primary and an optional secondary
 * component. Both build the product through ProductFactory without sections and convert each
 * modifier through OrderModifierFactory with the item as its parent. Both take the size from
 * ProductSizeFactory, which yields null when the item has no size.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Terminal;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.Marking;
using Waiter.Shared.Domain.MenuAggregate;
using Waiter.Shared.Domain.OrderAggregate;

namespace WaiterServer.Application.Factories
{
    public static class OrderProductFactory
    {
        public static OrderProduct Create(IOrder? order, IOrderProductItem item, IOperationService operations)
        {
            // The product is built first because its IsMarked flag decides below whether a marking
            // code is looked up.
            var product = ProductFactory.Create(item.Product, operations, includeSections: false);
            var orderProduct = new OrderProduct(item.Id, product)
            {
                                Amount = item.Amount,
                                Comment = item.Comment?.Comment,
                                Course = item.Course.ToCourse(),
                                Deleted = item.Deleted,
                                Modifiers = item.AssignedModifiers.Select(frontModifier =>
                                                                              OrderModifierFactory.Create(frontModifier, item, operations))
                                                .ToList(),
                                PriceDto = item.Price,
                                OpenPrice = item.OpenPrice,
                                PrintTime = item.PrintTime,
                                CookingFinishTime = item.CookingFinishTime,
                                CookingStartTime = item.CookingStartTime,
                                ServeTime = item.ServeTime,
                                Status = item.Status,
                                Size = ProductSizeFactory.CreateSafe(item.Size, item.Product),
                                ResultSum = item.ResultSum,
                                MarkingCode = product.IsMarked ? Program.SafeServices?.GetRequiredService<IMarkingProvider>().GetOrderItemMarkingCode(order, item) : null
                            };
            return orderProduct;
        }

        /// <summary>
        /// Compound items take their identity, product and size from the primary component. The
        /// secondary component contributes only to the price.
        /// </summary>
        public static OrderProduct Create(IOrderCompoundItem item, IOperationService operations)
        {
            return new OrderProduct(item.Id, ProductFactory.Create(item.PrimaryComponent.Product, operations, includeSections: false))
                                       {
                                         Amount = item.Amount,
                                         Comment = item.Comment?.Comment,
                                         Course = item.Course.ToCourse(),
                                         Deleted = item.Deleted,
                                         Modifiers = item.CommonModifiers.Select(frontModifier => OrderModifierFactory.Create(frontModifier, item, operations))
                                                         .Concat(item.PrimaryComponent.Modifiers.Select(frontModifier => OrderModifierFactory.Create(frontModifier, item, operations)))
                                                         .ToList(),
                                         PrintTime = item.PrintTime,
                                         CookingFinishTime = item.CookingFinishTime,
                                         CookingStartTime = item.CookingStartTime,
                                         ServeTime = item.ServeTime,
                                         Status = item.Status,
                                         Size = ProductSizeFactory.CreateSafe(item.Size, item.PrimaryComponent.Product),
                                         PriceDto = item.SecondaryComponent != null
                                                        ? item.SecondaryComponent.Price
                                                              + item.PrimaryComponent.Price
                                                              + item.PrimaryComponent.Modifiers.Sum(c => c.ResultSum)
                                                              + item.CommonModifiers.Sum(c => c.Price)
                                                              + item.SecondaryComponent.Modifiers.Sum(c => c.ResultSum)
                                                        : item.PrimaryComponent.Price
                                                              + item.PrimaryComponent.Modifiers.Sum(c => c.ResultSum)
                                                              + item.CommonModifiers.Sum(c => c.Price)
                                     };
        }
    }
}
