// Stands in for the front's plug-in API: helper extensions it ships.
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.Extensions
{
    public static class OrderExternalDataExtensions
    {
        /// <summary>The order's external data value under the key, or null when there is none.</summary>
        public static string TryGetOrderExternalDataByKey(this IOrder order, string key) =>
            order is Host.Order o && o.ExternalData.TryGetValue(key, out var value) ? value.Value : null;

        public static string TryGetOrderExternalDataByKey(this IOperationService operations, IOrder order, string key) =>
            order.TryGetOrderExternalDataByKey(key);
    }
}
