/*
 * Converts assortment simple modifiers to domain Modifier records and registers each modifier's
 * product in the menu's product table. The overload that takes template parameters starts from the
 * plain conversion. It then replaces each amount with the matching parameter's value wherever that
 * value is set.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.V9Preview4Model.UiModel;
using System.Collections.Generic;
using System.Linq;
using Waiter.Shared.Domain.MenuAggregate;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Domain.TablePlanAggregate;
using WaiterServer.Application.Factories;
using WaiterServer.Application.Services;
using WaiterServer.Shared.UIModels;

namespace WaiterServer.Application.Extensions
{
    using Menu = Waiter.Shared.Domain.MenuAggregate.Menu;

    static class ISimpleModifierExtensions
    {
        /// <summary>
        /// The first parameter whose product id equals the modifier's product id is used.
        /// Parameters without a product never match, and a null list means no overrides. Example: a
        /// parameter with MaximumAmount 3 and its other amounts unset gives a max of 3 and the
        /// modifier's own default, min and free amounts.
        /// </summary>
        public static Modifier ConvertSimpleModifier(
            this ISimpleModifier modifier, Menu menu, IOperationService operations,
            IReadOnlyList<ITemplatedModifierParams> parameters)
        {
            var param = parameters?.FirstOrDefault(x => x.Product?.Id == modifier.Product.Id);

            // DefaultAmount is replaced through a with expression on a copy, and the other three
            // amounts are then set on that copy.
            var convertedModifier = modifier.ConvertSimpleModifier(menu, operations)
                                            with
                                            {
                                                DefaultAmount = param?.DefaultAmount ?? modifier.DefaultAmount,
                                            };
            convertedModifier.MinAmount = param?.MinimumAmount ?? modifier.MinimumAmount;
            convertedModifier.MaxAmount = param?.MaximumAmount ?? modifier.MaximumAmount;
            convertedModifier.FreeAmount = param?.FreeOfChargeAmount ?? modifier.FreeOfChargeAmount;

            return convertedModifier;
        }
        
        /// <summary>
        /// The product is added to ProductsForModifiers only the first time its id is seen, so
        /// converting the same product twice keeps the first entry and avoids a duplicate-key
        /// exception.
        /// </summary>
        public static Modifier ConvertSimpleModifier(this ISimpleModifier modifier, Menu menu,
            IOperationService operations)
        {
            if (!menu.ProductsForModifiers.ContainsKey(modifier.Product.Id))
                menu.ProductsForModifiers.Add(modifier.Product.Id, ProductFactory.Create(modifier.Product, operations, true));

            return new Modifier(modifier.Product.Id, modifier.AmountIndependentOfParentAmount, false,
                modifier.DefaultAmount, modifier.MinimumAmount, modifier.MaximumAmount, modifier.FreeOfChargeAmount);
        }
    }
}
