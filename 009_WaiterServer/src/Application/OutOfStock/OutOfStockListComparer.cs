/*
 * Compares two stock lists and returns product names that ran out, dropped below the running-out
 * threshold, or came back in stock. Positions are matched by OutOfStockPositionComparer, and
 * amounts are read through the lists' Id indexers. Each method joins two parts: positions new to
 * the list (Except) and positions present in both lists whose amount crossed a boundary
 * (Intersect). Except and Intersect drop duplicates as judged by that comparer.
 */
using System.Collections.Generic;
using System.Linq;
using Waiter.Shared.Domain.Food.OutOfStock;

namespace WaiterServer.Application.OutOfStock
{
    public static class OutOfStockListComparer
    {
        public const int OutOfStockAmount = 0;
        /// <summary>
        /// The check is strict, so an amount of exactly 5 is not yet running out.
        /// </summary>
        public const int SmallestAmountBeforeRunningOut = 5;

        /// <summary>
        /// Возвращает имена продуктов, которые стали нулевыми по сравнению с предыдущим списком
        /// </summary>
        public static IReadOnlyList<string> GetOutOfStockProductsNames(OutOfStockList oldList, OutOfStockList newList)
        {
            // These are positions absent from the old list that arrive already at or below zero.
            var expired = newList.Except(oldList, new OutOfStockPositionComparer())
                .Where(x => x.Amount <= 0)
                .Select(x => x.Name).ToList();
            // Intersect yields the newList elements, so only a drop from positive to zero or below
            // counts.
            var onHold = newList.Intersect(oldList, new OutOfStockPositionComparer())
                .Where(x => oldList[x.Id].Amount > 0 && newList[x.Id].Amount <= 0)
                .Select(x => x.Name).ToList();
            return expired.Concat(onHold).ToList();
        }

        /// <summary>
        /// Возвращает имена продуктов, остаток которых стал меньше 5
        /// </summary>
        public static IReadOnlyList<string> GetRunningOutProductsNames(OutOfStockList oldList, OutOfStockList newList)
        {
            // Only a crossing of the threshold counts. Old 7 and new 3 is listed, while old 4 and
            // new 2 is not, because that position was already below the threshold.
            var names = newList.Intersect(oldList, new OutOfStockPositionComparer()).Where(x => oldList[x.Id].Amount >= SmallestAmountBeforeRunningOut && newList[x.Id].Amount < SmallestAmountBeforeRunningOut).Select(x => newList[x.Id].Name).ToList();
            var runningOut = newList.Except(oldList, new OutOfStockPositionComparer())
                .Where(x =>
                {
                    var newAmount = newList[x.Id].Amount;
                    // Zero is excluded, so a new position at 0 is reported as out of stock, not as
                    // running out.
                    return newAmount > 0 && newAmount < SmallestAmountBeforeRunningOut;
                })
                .Select(x => newList[x.Id].Name).ToList();
            return names.Concat(runningOut).ToList();
        }

        /// <summary>
        /// Возвращает имена продуктов, которые появились в наличии по сравнению с предыдущим списком
        /// </summary>
        public static IReadOnlyList<string> GetBackInStockProductsNames(OutOfStockList oldList, OutOfStockList newList)
        {
            // A position that left the list while its old amount was at or below zero counts as
            // back in stock, and the name comes from the old list.
            var expired = oldList.Except(newList, new OutOfStockPositionComparer())
                .Where(x => oldList[x.Id].Amount <= 0)
                .Select(x => oldList[x.Id].Name).ToList();

            var onHold = newList.Intersect(oldList, new OutOfStockPositionComparer())
                .Where(x => oldList[x.Id].Amount <= 0 && newList[x.Id].Amount > 0)
                .Select(x => newList[x.Id].Name).ToList();

            return expired.Concat(onHold).ToList();
        }
    }
}
