using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Waiter.Shared.Network.DTO.FoodPairings;

namespace FoodPairings.Services.Analytics
{
    /// <summary>
    /// Keeps the "item added" events and the pairings sold in closed orders in foodPairingsMetrics.json
    /// in the plug-in's data storage directory, and sums them up for a period.
    /// </summary>
    public class FoodPairingsAnalyticsService : IFoodPairingsAnalyticsService
    {
        private readonly string _filePath;
        private readonly IFoodPairingsService _foodPairingsService;
        private readonly object _sync = new object();

        public FoodPairingsAnalyticsService(string dataStorageDirectory, IFoodPairingsService foodPairingsService)
        {
            _filePath = Path.Combine(dataStorageDirectory, "foodPairingsMetrics.json");
            _foodPairingsService = foodPairingsService;
        }

        public void TrackFoodPairingItemAdded(Guid orderId, Guid itemId)
        {
            lock (_sync)
            {
                var metrics = JsonFile.Load<Metrics>(_filePath);
                metrics.ItemsAdded.Add(new ItemAdded { OrderId = orderId, ItemId = itemId, Time = DateTime.Now });
                JsonFile.Save(_filePath, metrics);
            }
        }

        /// <summary>
        /// An added item counts as sold when a pairing suggests its product for a product of another
        /// item of the order. The order's earlier record is replaced, so a closed order changed again
        /// is not counted twice.
        /// </summary>
        public void TrackFoodPairingOrderInfo(IOrder order)
        {
            var foodPairings = _foodPairingsService.GetFoodPairings().GetAwaiter().GetResult();
            lock (_sync)
            {
                var metrics = JsonFile.Load<Metrics>(_filePath);
                var added = metrics.ItemsAdded.Where(x => x.OrderId == order.Id).Select(x => x.ItemId).ToList();
                if (added.Count == 0)
                    return;

                var items = order.Items.OfType<IOrderProductItem>().ToList();
                metrics.Sold.RemoveAll(x => x.OrderId == order.Id);
                // The app names the added item by its order item id; a product id is matched as well.
                foreach (var item in items.Where(x => added.Contains(x.Id) || added.Contains(x.Product.Id)))
                {
                    var trigger = foodPairings
                        .Where(x => x.SuggestedProducts.Contains(item.Product.Id))
                        .SelectMany(x => x.TriggerProducts)
                        .FirstOrDefault(x => items.Any(other => other != item && other.Product.Id == x));
                    if (trigger == Guid.Empty)
                        continue;
                    metrics.Sold.Add(new ItemSold
                    {
                        OrderId = order.Id, TriggerProductId = trigger, SuggestedProductId = item.Product.Id,
                        Amount = item.Amount, Sum = item.Cost, Time = order.CloseTime ?? DateTime.Now
                    });
                }
                JsonFile.Save(_filePath, metrics);
            }
        }

        public Task<FoodPairingsAnalyticsDto> GetFoodPairingsAnalytics(DateTime from, DateTime to)
        {
            Metrics metrics;
            lock (_sync)
                metrics = JsonFile.Load<Metrics>(_filePath);
            var sold = metrics.Sold.Where(x => x.Time >= from && x.Time <= to).ToList();
            return Task.FromResult(new FoodPairingsAnalyticsDto(
                metrics.ItemsAdded.Count(x => x.Time >= from && x.Time <= to),
                sold.Select(x => x.OrderId).Distinct().Count(),
                sold.Sum(x => x.Amount),
                sold.Sum(x => x.Sum)));
        }

        internal class Metrics
        {
            public List<ItemAdded> ItemsAdded { get; set; } = new();
            public List<ItemSold> Sold { get; set; } = new();
        }

        internal class ItemAdded
        {
            public Guid OrderId { get; set; }
            public Guid ItemId { get; set; }
            public DateTime Time { get; set; }
        }

        internal class ItemSold
        {
            public Guid OrderId { get; set; }
            public Guid TriggerProductId { get; set; }
            public Guid SuggestedProductId { get; set; }
            public decimal Amount { get; set; }
            public decimal Sum { get; set; }
            public DateTime Time { get; set; }
        }
    }
}
