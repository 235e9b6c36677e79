using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Arbus.Network;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Host;
using Waiter.Shared.Network.DTO;
using Waiter.Shared.Network.DTO.FoodPairings;
using Xunit;
using static WaiterServer.Http.Tests.PluginFixture;

namespace WaiterServer.Http.Tests
{
    /// <summary>
    /// Food pairings and their metrics through the routes, and each mobile push kind reaching
    /// the push services (the stand-in, in-process on the ports the default settings name) and the hub.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class FoodPairingsPushTests
    {
        private static readonly Guid Table1 = G("3101"), Borscht = G("4101"), Pelmeni = G("4102"), Caesar = G("4103"), Tea = G("4201"), SourCream = G("4301");
        private readonly PluginFixture _plugin;

        public FoodPairingsPushTests(PluginFixture plugin) => _plugin = plugin;

        /// <summary>An order the waiter makes on the front (Table 1) with one of each product, and a modifier on the first item.</summary>
        private static (Guid Order, Guid First, Guid Second) FrontOrder(Guid product, Guid product2, Guid modifier)
        {
            var ops = PluginContext.Operations;
            var session = ops.CreateEditSession();
            var order = session.CreateOrder(ops.GetTableById(Table1));
            var first = session.AddOrderProductItem(1, ops.GetProductById(product), order);
            session.AddOrderProductItem(1, ops.GetProductById(product2), order);
            session.AddOrderModifierItem(Guid.NewGuid(), 1, ops.GetProductById(modifier), null, order, first);
            var made = ops.SubmitChanges(ops.AuthenticateByPin(PluginFixture.WaiterPin), session).Get(order);
            return (made.Id, made.Items[0].Id, made.Items[1].Id);
        }

        [Fact]
        public async Task FoodPairingsAreCreatedListedUpdatedAndDeletedAndAnUnknownIdIsNotFound()
        {
            // Pairings live in the shared fixture, so the listing is searched by this pairing's id
            // rather than expected to hold only it.
            var created = await _plugin.CallJson("POST", "/api/v1/food-pairings", new FoodPairingRequestDto { TriggerProducts = { Borscht }, SuggestedProducts = { Tea } });
            var id = created.GetProperty("id").GetGuid();

            await _plugin.CallJson("PUT", $"/api/v1/food-pairings/{id}", new FoodPairingRequestDto { TriggerProducts = { Pelmeni }, SuggestedProducts = { Tea } });
            var listed = (await _plugin.CallJson("GET", "/api/v1/food-pairings")).EnumerateArray().Single(x => x.GetProperty("id").GetGuid() == id);
            await _plugin.CallJson("DELETE", $"/api/v1/food-pairings/{id}");

            Assert.Equal(Pelmeni, listed.GetProperty("triggerProducts")[0].GetGuid());
            // Once the pairing is deleted, both update and delete of its id answer 404.
            await _plugin.CallJson("PUT", $"/api/v1/food-pairings/{id}", new FoodPairingRequestDto(), 404);
            await _plugin.CallJson("DELETE", $"/api/v1/food-pairings/{id}", expected: 404);
            Assert.DoesNotContain((await _plugin.CallJson("GET", "/api/v1/food-pairings")).EnumerateArray(), x => x.GetProperty("id").GetGuid() == id);
        }

        [Fact]
        public async Task TwoAddedItemsMakeTheAnalyticsAndTheRefusedProfessionalLicenceLeavesAClosedOrderUntracked()
        {
            // Started one second back and written in the sortable "s" format, so the analytics
            // window surely covers the events sent below.
            var from = DateTime.Now.AddSeconds(-1).ToString("s");
            var pairing = await _plugin.CallJson("POST", "/api/v1/food-pairings", new FoodPairingRequestDto { TriggerProducts = { Borscht }, SuggestedProducts = { Tea } });
            var (order, soup, tea) = FrontOrder(Borscht, Tea, SourCream);

            // Both item-added events are accepted with 202, and the analytics below count exactly
            // these two.
            await _plugin.CallJson("POST", "/api/v1/metrics/food-pairing-item-added", new FoodPairingItemAddedEventDto { OrderId = order, ItemId = soup }, 202);
            await _plugin.CallJson("POST", "/api/v1/metrics/food-pairing-item-added", new FoodPairingItemAddedEventDto { OrderId = order, ItemId = tea }, 202);
            Assert.Equal(OrderStatus.Closed, _plugin.Host.Pay(PluginContext.Operations.GetOrderById(order).Number, "Cash").Status);
            var analytics = await _plugin.CallJson("GET", $"/api/v1/metrics/food-pairings?from={from}&to={DateTime.Now.AddMinutes(1):s}");
            // Deleted before the asserts, so it does not leak into other tests of the collection.
            await _plugin.CallJson("DELETE", $"/api/v1/food-pairings/{pairing.GetProperty("id").GetGuid()}");

            Assert.Equal(2, analytics.GetProperty("itemsAdded").GetInt32());
            Assert.Equal(0, analytics.GetProperty("ordersWithPairings").GetInt32()); // tracked only with the licence or the feature flag
        }

        [Fact]
        public void TheClosedCafeSessionLogsTheFoodPairingsAnalytics()
        {
            var output = new StringWriter();
            var saved = Console.Out;
            // The analytics line is written from another thread, so the capture writer is
            // synchronized. The original Console.Out is restored in finally even if the wait
            // fails.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                // A Removed event for a cafe session that ran one hour is what triggers the
                // analytics log line.
                _plugin.Host.Notifications.CafeSessionChanged.Fire(new EntityChangedEventArgs<ICafeSession>(EntityEventType.Removed,
                    new CafeSession { Id = Guid.NewGuid(), OpenTime = DateTime.Now.AddHours(-1), CloseTime = DateTime.Now }));
                Assert.True(SpinWait.SpinUntil(() => output.ToString().Contains("Food pairings analytics"), 5000), output.ToString());
            }
            finally
            {
                Console.SetOut(saved);
            }
            Assert.Contains("ItemsAdded = ", output.ToString());
        }

        [Fact]
        public void DishesAndModifiersReadyReachThePushServiceAndTheWaitersHubUser()
        {
            using var push = new PushServer.PushServer("http://127.0.0.1:8131/", "http://127.0.0.1:8132/");
            using var hub = new HubLog();
            var waiter = _plugin.Host.Users.Single(x => x.Pin == PluginFixture.WaiterPin).Id;
            var (order, soup, _) = FrontOrder(Borscht, Pelmeni, SourCream);
            var item = (ProductItem)PluginContext.Operations.GetOrderById(order).Items.Single(x => x.Id == soup);
            // The item is printed before it is cooked. It is then fetched again, because the
            // object read before printing is not used afterwards.
            PluginContext.Operations.PrintOrderItems(PluginContext.Operations.GetOrderById(order), new[] { item }, PluginContext.Operations.AuthenticateByPin(PluginFixture.WaiterPin));
            item = (ProductItem)PluginContext.Operations.GetOrderById(order).Items.Single(x => x.Id == soup);
            item.CookingTime = TimeSpan.FromMinutes(5); // the front's cooking norm: a quicker finish counts as auto-completed

            _plugin.Host.CookItem(order, soup);
            _plugin.Host.CookItem(order, item.AssignedModifiers.Single().Id); // the data cooks sour cream separately

            // Each dish must reach the waiter found by the fixture PIN under the "dishes-ready"
            // kind, within 10 s.
            Assert.True(SpinWait.SpinUntil(() => push.Got("dishes-ready", waiter, "Borscht") && push.Got("dishes-ready", waiter, "Sour cream"), 10000), push.All());
            Assert.True(SpinWait.SpinUntil(() => hub.Has($"user {waiter}: DishesReady", "Borscht") && hub.Has($"user {waiter}: DishesReady", "Sour cream"), 5000), hub.ToString());
        }

        [Fact]
        public async Task StopListChangesPushOutOfStockRunningOutAndBackInStock()
        {
            using var push = new PushServer.PushServer("http://127.0.0.1:8131/", "http://127.0.0.1:8132/");
            using var hub = new HubLog();
            var waiter = _plugin.Host.Users.Single(x => x.Pin == PluginFixture.WaiterPin).Id;

            // Pelmeni goes fully out of stock. Caesar is added and then given an amount of 3,
            // which is pushed as running out rather than out of stock.
            await _plugin.CallJson("POST", $"/api/v1/restaurant/out-of-stock-list/{Pelmeni}", expected: 204);
            await _plugin.CallJson("POST", $"/api/v1/restaurant/out-of-stock-list/{Caesar}", expected: 204);
            await _plugin.CallJson("PUT", $"/api/v1/restaurant/out-of-stock-list/{Caesar}?amount=3", expected: 204);
            // Sent 15 s after the last change, against the list of the last send.
            Assert.True(SpinWait.SpinUntil(() => push.Got("dishes-out-of-stock", waiter, "Pelmeni") && push.Got("dishes-will-be-out-of-stock", waiter, "Caesar salad"), 25000), push.All());
            await _plugin.CallJson("DELETE", $"/api/v1/restaurant/out-of-stock-list/{Pelmeni}", expected: 204);
            await _plugin.CallJson("DELETE", $"/api/v1/restaurant/out-of-stock-list/{Caesar}", expected: 204);
            // Removing both entries yields a back-in-stock push for Pelmeni, which is the only one
            // the test checks.
            Assert.True(SpinWait.SpinUntil(() => push.Got("dishes-back-in-stock", waiter, "Pelmeni"), 25000), push.All());

            // Checked once without polling, after both push waits have passed.
            Assert.True(hub.Has("all: DishesOutOfStock(", "Pelmeni") && hub.Has("all: DishesRunningOut(", "Caesar salad") && hub.Has("all: DishesBackInStock(", "Pelmeni"), hub.ToString());
        }

        /// <summary>What the SignalR stand-in's hub context writes to the trace log.</summary>
        private sealed class HubLog : TraceListener
        {
            /// <summary>
            /// Trace output can arrive from several threads, so every access to the buffer takes a
            /// lock on it.
            /// </summary>
            private readonly StringBuilder _text = new StringBuilder();

            /// <summary>
            /// Registering on construction and removing in Dispose limits the capture to the test's
            /// using scope.
            /// </summary>
            public HubLog() => Trace.Listeners.Add(this);

            public override void Write(string message) { lock (_text) _text.Append(message); }
            public override void WriteLine(string message) { lock (_text) _text.AppendLine(message); }
            /// <summary>
            /// The call name and the dish must appear on the same line, so a match cannot be pieced
            /// together from two separate messages.
            /// </summary>
            public bool Has(string call, string dish) => ToString().Split('\n').Any(x => x.Contains(call) && x.Contains(dish));
            public override string ToString() { lock (_text) return _text.ToString(); }

            protected override void Dispose(bool disposing)
            {
                Trace.Listeners.Remove(this);
                base.Dispose(disposing);
            }
        }
    }

    internal static class PushServerExtensions
    {
        /// <summary>
        /// Matches a received push by its kind, its target user, and a body that contains the dish
        /// name. The Received collection is read under a lock on the collection itself.
        /// </summary>
        public static bool Got(this PushServer.PushServer push, string kind, Guid user, string dish)
        {
            lock (push.Received)
                return push.Received.Any(r => (string)r["kind"] == kind && (Guid)r["userId"] == user && r["body"].ToString().Contains(dish));
        }

        public static string All(this PushServer.PushServer push)
        {
            lock (push.Received)
                return string.Join(Environment.NewLine, push.Received);
        }
    }
}
