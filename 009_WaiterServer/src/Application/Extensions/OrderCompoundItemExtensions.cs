/*
 * Adds three helpers to a compound order item that combine its primary part, optional secondary
 * part and shared modifiers into one total or one modifier list.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;

namespace WaiterServer.Application.Extensions
{
    public static class OrderCompoundItemExtensions
    {
        /// <summary>
        /// Adds up Price over the secondary component and its modifiers (zero when there is no
        /// secondary), the primary component and its modifiers, and the common modifiers; e.g.
        /// primary 300 + modifier 50 + no secondary + common 20 gives 370.
        /// </summary>
        public static decimal GetCost(this IOrderCompoundItem compoundItem)
        {
            return (compoundItem.SecondaryComponent?.Price ?? decimal.Zero)
                   + (compoundItem.SecondaryComponent?.Modifiers.Sum(x => x.Price) ?? decimal.Zero)
                   + compoundItem.PrimaryComponent.Price
                   + compoundItem.PrimaryComponent.Modifiers.Sum(x => x.Price)
                   + compoundItem.CommonModifiers.Sum(x => x.Price);
        }

        /// <summary>
        /// Same summation as GetCost but over ResultSum values, so the two totals differ only by
        /// the per-item field read.
        /// </summary>
        public static decimal GetResultSum(this IOrderCompoundItem compoundItem)
        {
            return (compoundItem.SecondaryComponent?.ResultSum ?? decimal.Zero)
                   + (compoundItem.SecondaryComponent?.Modifiers.Sum(x => x.ResultSum) ?? decimal.Zero)
                   + compoundItem.PrimaryComponent.ResultSum
                   + compoundItem.PrimaryComponent.Modifiers.Sum(x => x.ResultSum)
                   + compoundItem.CommonModifiers.Sum(x => x.ResultSum);
        }

        /// <summary>
        /// Yields common modifiers first, then the primary component's; modifiers on the secondary
        /// component are not included, and the sequence is built lazily.
        /// </summary>
        public static IEnumerable<IOrderModifierItem> GetModifiers(this IOrderCompoundItem compoundItem)
        {
            return compoundItem.CommonModifiers.Concat(compoundItem.PrimaryComponent.Modifiers);
        }
    }
}
