/*
 * Each test gets its own temp data directory, which Dispose deletes. The first test checks create,
 * update and delete of pairings, and reads them back from a fresh service on the same directory.
 * The analytics tests record items added through a pairing by order id and item id, then pass the
 * closed order. They read the totals for a window that began a minute before.
 */
using System.IO;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Host;
using FoodPairings.Services;
using FoodPairings.Services.Analytics;
using Waiter.Shared.Network.DTO.FoodPairings;
using Xunit;

namespace FoodPairings.Services.Tests
{
    public class FoodPairingsTests : IDisposable
    {
        /// <summary>
        /// Product ids are shared by all tests, and each test uses its own directory.
        /// </summary>
        private static readonly Guid Soup = Guid.NewGuid(), Bread = Guid.NewGuid(), Wine = Guid.NewGuid();
        private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "fp-tests-" + Guid.NewGuid());

        /// <summary>
        /// Each pairing has a single trigger product and the given suggested products.
        /// </summary>
        private static FoodPairingRequestDto Pairing(Guid trigger, params Guid[] suggested) =>
            new() { TriggerProducts = [trigger], SuggestedProducts = suggested.ToList() };

        private static ProductItem Item(Guid product, decimal amount, decimal price) =>
            new() { Id = Guid.NewGuid(), Product = new Product { Id = product }, Amount = amount, Price = price };

        private static Order ClosedOrder(params ProductItem[] items) =>
            new() { Id = Guid.NewGuid(), Status = OrderStatus.Closed, CloseTime = DateTime.Now, ItemList = items.ToList<IOrderRootItem>() };

        public void Dispose() => Directory.Delete(_dataDirectory, true);

        [Fact]
        public async Task PairingsAreKeptInTheDataDirectoryAndAnUnknownIdIsNotFound()
        {
            var service = new FoodPairingsService(_dataDirectory);
            var created = await service.CreateFoodPairing(Pairing(Soup, Bread));

            Assert.True(await service.UpdateFoodPairing(created.Id, Pairing(Soup, Wine)));
            // A second service on the same directory sees the update, so pairings are kept on disk
            // and not only in memory.
            var stored = Assert.Single(await new FoodPairingsService(_dataDirectory).GetFoodPairings());
            Assert.Equal(created.Id, stored.Id);
            Assert.Equal([Wine], stored.SuggestedProducts);

            // Update and delete of an unknown id return false.
            Assert.False(await service.UpdateFoodPairing(Guid.NewGuid(), Pairing(Soup, Bread)));
            Assert.False(await service.DeleteFoodPairing(Guid.NewGuid()));
            Assert.True(await service.DeleteFoodPairing(created.Id));
            Assert.Empty(await service.GetFoodPairings());
        }

        [Fact]
        public async Task AnalyticsSumTheAddedItemsSoldInAClosedOrder()
        {
            var pairings = new FoodPairingsService(_dataDirectory);
            await pairings.CreateFoodPairing(Pairing(Soup, Bread, Wine));
            var analytics = new FoodPairingsAnalyticsService(_dataDirectory, pairings);
            // The window starts a minute back so the closed orders, stamped with DateTime.Now,
            // fall inside it.
            var from = DateTime.Now.AddMinutes(-1);
            ProductItem bread = Item(Bread, 2, 1.5m), wine = Item(Wine, 1, 7m);
            var order = ClosedOrder(Item(Soup, 1, 4m), bread, wine);

            analytics.TrackFoodPairingItemAdded(order.Id, bread.Id);
            analytics.TrackFoodPairingItemAdded(order.Id, wine.Id);
            analytics.TrackFoodPairingOrderInfo(order);

            // Expected: 2 tracked items, 1 order, amount 2 + 1 = 3, and sum 2 × 1.5 + 1 × 7 = 10.
            Assert.Equal(new FoodPairingsAnalyticsDto(2, 1, 3m, 10m), await analytics.GetFoodPairingsAnalytics(from, DateTime.Now));
        }

        [Fact]
        public async Task AnAddedItemCountsOnlyBesideItsTriggerAndOncePerOrder()
        {
            var pairings = new FoodPairingsService(_dataDirectory);
            await pairings.CreateFoodPairing(Pairing(Soup, Bread));
            var analytics = new FoodPairingsAnalyticsService(_dataDirectory, pairings);
            var from = DateTime.Now.AddMinutes(-1);
            ProductItem bread = Item(Bread, 1, 2m), lonelyBread = Item(Bread, 1, 2m), wine = Item(Wine, 1, 7m);
            var order = ClosedOrder(Item(Soup, 1, 4m), bread, wine);
            var withoutTrigger = ClosedOrder(lonelyBread);

            analytics.TrackFoodPairingItemAdded(order.Id, bread.Id);
            analytics.TrackFoodPairingItemAdded(order.Id, wine.Id);
            analytics.TrackFoodPairingItemAdded(withoutTrigger.Id, lonelyBread.Id);
            analytics.TrackFoodPairingOrderInfo(order);
            analytics.TrackFoodPairingOrderInfo(order);
            analytics.TrackFoodPairingOrderInfo(withoutTrigger);

            // Three items were tracked, but only the bread beside its soup trigger counts: amount
            // 1, sum 1 × 2 = 2. Wine is not suggested by this pairing, lonelyBread's order has no
            // soup, and passing the same order twice adds nothing.
            Assert.Equal(new FoodPairingsAnalyticsDto(3, 1, 1m, 2m), await analytics.GetFoodPairingsAnalytics(from, DateTime.Now));
        }
    }
}
