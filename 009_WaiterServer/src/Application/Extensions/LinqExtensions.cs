/*
 * Sums a projection of a sequence and caps the total at a given limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WaiterServer.Application.Extensions
{
    public static class LinqExtensions
    {
        /// <summary>
        /// Example: amounts 40 and 70 with a limit of 100 give 100, and an empty source gives 0
        /// unless the limit is negative.
        /// </summary>
        public static decimal SumOrMaxAllowedSumIfGreater<TSource>(
            this IEnumerable<TSource> source,
            Func<TSource, decimal> selector,
            decimal maxAllowedSum)
        {
            var tempSum = source.Sum(selector);

            return tempSum > maxAllowedSum 
                ? maxAllowedSum 
                : tempSum;
        }
    }
}
