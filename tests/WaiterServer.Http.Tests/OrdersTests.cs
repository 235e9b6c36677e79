/*
 * Runs the order routes against the real plug-in and checks the results on the front's live
 * orders, the server's repositories and the HTTP responses. Helpers create an order over
 * /api/v2/orders and add items with client-chosen ids, and Front and Item read the current front
 * state after each call. Tests also go the other way: they change orders on the front host and
 * check that the plug-in's repositories, kitchen data and past orders follow. The fixture is
 * shared, so tests locate their own orders by id rather than assume an empty front.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Microsoft.Extensions.DependencyInjection;
using Waiter.Shared.Domain.Food;
using Waiter.Shared.Domain.MenuAggregate;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Network.DTO;
using Waiter.Shared.Network.DTO.OrderCreation;
using WaiterServer.Application.Orders;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure.KitchenOrders;
using WaiterServer.Infrastructure.Orders;
using Xunit;
using static WaiterServer.Http.Tests.PluginFixture;

namespace WaiterServer.Http.Tests
{
    /// <summary>The order routes and the front's order events, through the real plug-in.</summary>
    [Collection(PluginCollection.Name)]
    public class OrdersTests
    {
        private static readonly Guid Table1 = G("3101"), Table2 = G("3102"), Table3 = G("3103");
        private static readonly Guid Borscht = G("4101"), Pelmeni = G("4102"), Caesar = G("4103"), Tea = G("4201"), Beer = G("4202"), Water = G("4203"), SourCream = G("4301");
        private static readonly Guid Vera = G("2003"), Anna = G("2001"), TakeAway = G("5002"), Staff20 = G("9001"), FreeSum = G("9002");
        private readonly PluginFixture _plugin;

        public OrdersTests(PluginFixture plugin) => _plugin = plugin;

        /// <summary>
        /// Each guest starts with an empty item list. The guest ids come back in the order of the
        /// response.
        /// </summary>
        private async Task<(Guid Order, Guid[] Guests)> NewOrder(Guid table, params string[] guests)
        {
            var order = await _plugin.CallJson("POST", "/api/v2/orders", new OrderDto(new[] { table }, guests.Select(g => new GuestDto(g, new List<Guid>())).ToList(), null, guests.Length));
            return (order.GetProperty("id").GetGuid(), order.GetProperty("guests").EnumerateArray().Select(x => x.GetProperty("id").GetGuid()).ToArray());
        }

        /// <summary>
        /// Only the product id is filled in, and the server resolves the product from the menu by
        /// that id; an unknown id is refused, as a later test shows. The new item's id is chosen
        /// here so later calls can address it.
        /// </summary>
        private async Task<Guid> AddItem(Guid order, Guid guest, Guid product, decimal amount = 1)
        {
            var id = Guid.NewGuid();
            await _plugin.CallJson("POST", $"/api/v1/orders/{order}/guests/{guest}/items", new OrderProduct(id, new Product(product, "", 0, 0, "")) { Amount = amount }, 204);
            return id;
        }

        private IOrder Front(Guid order) => PluginContext.Operations.GetOrderById(order);
        /// <summary>
        /// Only product items are searched, and exactly one must carry the id.
        /// </summary>
        private IOrderProductItem Item(Guid order, Guid item) => Front(order).Items.OfType<IOrderProductItem>().Single(x => x.Id == item);

        [Fact]
        public async Task CreatesAnOrderFromOrderDtoThenListsAndReadsIt()
        {
            var (order, guests) = await NewOrder(Table1, "Anna", "Boris");
            await AddItem(order, guests[0], Pelmeni);

            var read = await _plugin.CallJson("GET", $"/api/v1/orders/{order}");
            var all = await _plugin.CallJson("GET", "/api/v2/orders");
            // Vera is the waiter on orders made through these routes, so her filtered list and her
            // recent orders must both include the new order.
            var mine = await _plugin.CallJson("GET", $"/api/v2/orders?user={Vera}");
            var recent = await _plugin.CallJson("GET", $"/api/v2/orders/recent?userId={Vera}");

            Assert.Equal("Pelmeni", read.GetProperty("guests")[0].GetProperty("items")[0].GetProperty("product").GetProperty("name").GetString());
            Assert.All(new[] { all, mine, recent }, list => Assert.Contains(list.EnumerateArray(), x => x.GetProperty("id").GetGuid() == order));
        }

        [Fact]
        public async Task FindsTheOrderOfAClientCardThroughTheCardOnEntryPlugin()
        {
            var (order, _) = await NewOrder(Table1, "Irina");
            // The card number CARD-1001 belongs to client a001, so attaching the client is enough
            // for the card lookup to find this order.
            var client = PluginContext.Operations.GetClientById(G("a001"));
            PluginContext.Operations.AddClientToOrder(Front(order), client, PluginContext.Operations.AuthenticateByPin(PluginFixture.WaiterPin));

            var found = await _plugin.CallJson("GET", "/api/v2/orders/byClientCard/CARD-1001");
            Assert.Equal(order, found.GetProperty("id").GetGuid());
        }

        [Fact]
        public async Task CreatesAnAdditionalOrderOnTheTableOfAnOpenOne()
        {
            await NewOrder(Table3, "Anna", "Boris");

            // The new order copies the guest names of the open order on Table3 and is linked to it
            // as its parent.
            var additional = await _plugin.CallJson("POST", $"/api/v2/orders?parentOrderTableId={Table3}");

            Assert.Equal(new[] { "Anna", "Boris" }, additional.GetProperty("guests").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
            Assert.NotNull(((Brarovo.Front.Api.Host.Order)Front(additional.GetProperty("id").GetGuid())).ParentOrderId);
        }

        [Fact]
        public async Task CreatesAFastFoodOrderOfOneNamelessGuestOfTheGivenType()
        {
            var order = await _plugin.CallJson("POST", $"/api/v2/orders/fastfood?orderTypeId={TakeAway}");

            Assert.Equal("FastFoodOrder", order.GetProperty("$type").GetString());
            Assert.Equal(TakeAway, Front(order.GetProperty("id").GetGuid()).OrderType.Id);
        }

        [Fact]
        public async Task ActivatingAReserveOpensItsOrderAndStartsTheReserve()
        {
            // Reserve 7001 is set up on Table2 for 4 guests, so its order lands on that table with
            // that estimate.
            var order = await _plugin.CallJson("POST", $"/api/v2/reserves/{G("7001")}/activate", new ActivateReserveRequestDto());

            var reserve = PluginContext.Operations.GetReserveById(G("7001"));
            Assert.Equal(order.GetProperty("id").GetGuid(), reserve.Order.Id);
            Assert.Equal(Table2, reserve.Order.Tables.Single().Id);
            Assert.Equal(4, order.GetProperty("estimatedGuestsCount").GetInt32());
        }

        [Fact]
        public async Task StartingABanquetOpensItsOrderWithAGuestPerPersonAndTheClient()
        {
            // Banquet 7002 opens with 12 guests, one per person, carries client a001 and waiter
            // Vera, and becomes the reserve's order.
            var order = await _plugin.CallJson("POST", $"/api/v2/banquets/{G("7002")}/start", new ActivateReserveRequestDto());

            var front = Front(order.GetProperty("id").GetGuid());
            Assert.Equal(12, front.Guests.Count);
            Assert.Equal(G("a001"), front.CustomerIds.Single());
            Assert.Equal(Vera, front.Waiter.Id);
            Assert.Equal(front.Id, PluginContext.Operations.GetReserveById(G("7002")).Order.Id);
        }

        [Fact]
        public async Task ChangesOrderTypeWaiterNameTableAndComment()
        {
            var (order, _) = await NewOrder(Table1, "Anna");

            // Each property goes in its own PATCH with a single query parameter, and each answers
            // 204.
            await _plugin.CallJson("PATCH", $"/api/v1/orders/{order}?orderTypeId={TakeAway}", expected: 204);
            await _plugin.CallJson("PATCH", $"/api/v1/orders/{order}?waiterId={Anna}", expected: 204);
            await _plugin.CallJson("PATCH", $"/api/v1/orders/{order}?orderName=Window", expected: 204);
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/table", new ChangeOrderTableRequestDto { Id = Table3 }, 204);
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/comment?value=No%20onions");

            var front = Front(order);
            Assert.Equal((TakeAway, Anna, "Window", Table3, "No onions"), (front.OrderType.Id, front.Waiter.Id, front.TabName, front.Tables.Single().Id, front.Comment));
        }

        [Fact]
        public async Task DeletesAnOrderThatHasNothingPrinted()
        {
            var (order, _) = await NewOrder(Table1, "Anna");

            // The front keeps the order with status Deleted, while the route treats it as gone and
            // answers 404.
            await _plugin.CallJson("DELETE", $"/api/v1/orders/{order}", expected: 204);

            Assert.Equal(OrderStatus.Deleted, Front(order).Status);
            await _plugin.CallJson("GET", $"/api/v1/orders/{order}", expected: 404);
        }

        [Fact]
        public async Task AddsRenamesAndRemovesGuests()
        {
            var (order, _) = await NewOrder(Table1, "Anna");
            var guest = Guid.NewGuid();

            await _plugin.CallJson("POST", $"/api/v1/orders/{order}/guests?id={guest}&name=Boris", expected: 204);
            await _plugin.CallJson("PATCH", $"/api/v1/orders/{order}/guests/{guest}/name?value=Bob", expected: 204);
            Assert.Equal("Bob", Front(order).Guests.Single(x => x.Id == guest).Name);
            await _plugin.CallJson("DELETE", $"/api/v1/orders/{order}/guests/{guest}", expected: 204);

            Assert.DoesNotContain(Front(order).Guests, x => x.Id == guest);
        }

        [Fact]
        public async Task ChangesAnItemsAmountCommentCourseModifiersSizeAndOpenPrice()
        {
            var (order, guests) = await NewOrder(Table1, "Anna");
            var soup = await AddItem(order, guests[0], Borscht);
            var tea = await AddItem(order, guests[0], Tea);
            var salad = await AddItem(order, guests[0], Caesar);
            var modifier = new OrderModifier(Guid.NewGuid(), new Product(SourCream, "", 0, 0, ""), 2, false);

            // Soup amount 2 with a sour-cream modifier of amount 2 is stored as a modifier amount
            // of 4, that is 2 per soup times 2 soups.
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/{soup}/amount?value=2", expected: 204);
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/{soup}/comment?value=Hot", expected: 204);
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/{soup}/course?value=Second", expected: 204);
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/{soup}/modifiers", new[] { modifier }, 204);
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/{tea}/size?value={G("4512")}", expected: 204);
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/{salad}/openPrice?value=99", expected: 204);

            var item = Item(order, soup);
            Assert.Equal((2m, "Hot", OrderItemCourse.Second, 4m), (item.Amount, item.Comment.Comment, item.Course, item.AssignedModifiers.Single().Amount));
            modifier.Amount = 0;
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/{soup}/modifiers", new[] { modifier }, 204);
            // Sending the same zero-amount modifier a second time must still succeed and keep the
            // amount at 0.
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/{soup}/modifiers", new[] { modifier }, 204); // saved again unchanged
            Assert.Equal(0m, Item(order, soup).AssignedModifiers.Single().Amount);
            // Size 4512 is "Large", priced 180.
            Assert.Equal(("Large", 180m), (Item(order, tea).Size.Name, Item(order, tea).Cost));
            Assert.Equal(99m, Item(order, salad).Cost);
            // Deleting the comment leaves Comment null, not an empty comment.
            await _plugin.CallJson("DELETE", $"/api/v1/orders/{order}/items/{soup}/comment", expected: 204);
            Assert.Null(Item(order, soup).Comment);
        }

        [Fact]
        public async Task SplitsAnItemAndSplitsItBetweenGuests()
        {
            var (order, guests) = await NewOrder(Table1, "Anna", "Boris");
            // Three beers are split twice. The order ends with three items of amount 1, one of
            // them moved to Boris.
            var beer = await AddItem(order, guests[0], Beer, 3);

            await _plugin.CallJson("PATCH", $"/api/v1/orders/{order}/items/{beer}/split?amount=1", expected: 204);
            await _plugin.CallJson("PATCH", $"/api/v1/orders/{order}/items/{beer}/splitBetweenGuests", new[] { new GuestSplit(guests[1], 1) }, 204);

            var beers = Front(order).Items.OfType<IOrderProductItem>().ToList();
            Assert.Equal(new[] { 1m, 1m, 1m }, beers.Select(x => x.Amount));
            Assert.Equal(guests[1], beers.Single(x => x.Guest.Id == guests[1]).Guest.Id);
        }

        [Fact]
        public async Task MovesItemsWithinAndBetweenOrdersMixesPrintsAndDeletesThem()
        {
            var (order, guests) = await NewOrder(Table1, "Anna", "Boris");
            var soup = await AddItem(order, guests[0], Pelmeni);
            var salad = await AddItem(order, guests[0], Caesar);
            var tea = await AddItem(order, guests[0], Tea);
            var (other, _) = await NewOrder(Table3, "Vera");

            // The salad moves to Boris before the mix. Afterwards the soup shows isMix, and the
            // salad keeps Boris as its guest when it moves to the other order.
            await _plugin.CallJson("PATCH", $"/api/v1/orders/{order}/guests/{guests[1]}/items", new[] { salad }, 204);
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/mix", new[] { soup, salad }, 204);
            var mixed = await _plugin.CallJson("GET", $"/api/v1/orders/{order}");
            Assert.Contains(mixed.GetProperty("guests")[0].GetProperty("items").EnumerateArray(), x => x.GetProperty("id").GetGuid() == soup && x.GetProperty("isMix").GetBoolean());
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/print", new[] { soup }, 204);
            await _plugin.CallJson("DELETE", $"/api/v1/orders/{order}/items/{tea}", expected: 204);
            await _plugin.CallJson("PATCH", $"/api/v1/orders/{other}/items", new MoveOrderItemsRequestDto { SourceOrder = order, Items = { salad } }, 204);

            Assert.Equal(OrderItemStatus.Printed, Item(order, soup).Status);
            // Only the printed soup is left: the tea was deleted and the salad moved to the other
            // order.
            Assert.Equal(new[] { soup }, Front(order).Items.Select(x => x.Id));
            Assert.Equal("Boris", Front(other).Items.Single().Guest.Name);
        }

        [Fact]
        public async Task DeletesPrintedItemsOnlyWithARemovalReason()
        {
            var (order, guests) = await NewOrder(Table1, "Anna");
            var soup = await AddItem(order, guests[0], Pelmeni);
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/print", new[] { soup }, 204);

            // Without a deletion reason, removing a printed item fails with 500. Reason 8002 with
            // an OrderWaiter write-off succeeds and zeroes the sum.
            await _plugin.CallJson("DELETE", $"/api/v1/orders/{order}/items", new OrderItemsDeletion { OrderItemIds = { soup } }, 500);
            await _plugin.CallJson("DELETE", $"/api/v1/orders/{order}/items", new OrderItemsDeletion { OrderItemIds = { soup }, DeletionReasonId = G("8002"), WriteoffType = WriteoffType.OrderWaiter }, 204);

            Assert.True(Item(order, soup).Deleted);
            Assert.Equal(0m, Front(order).ResultSum);
        }

        [Fact]
        public async Task AnOrderIsNeverSplitBetweenTheOneCashRegister()
        {
            var (order, _) = await NewOrder(Table1, "Anna");

            // With one cash register the split requirement is 0, and splitting returns the same
            // order as its first and only result.
            var requirement = await _plugin.CallJson("GET", $"/api/v1/orders/{order}/split");
            var split = await _plugin.CallJson("POST", $"/api/v1/orders/{order}/split");

            Assert.Equal(0, requirement.GetProperty("splitRequirement").GetInt32());
            Assert.Equal(order, split.GetProperty("orders")[0].GetProperty("id").GetGuid());
        }

        [Fact]
        public async Task AddsChangesAndDeletesACombo()
        {
            var (order, guests) = await NewOrder(Table1, "Anna");
            // The skeleton holds two products under fresh keys, and the combo's amount is applied
            // to each of them.
            var combo = new OrderCombo(Guid.NewGuid())
            {
                Name = "Lunch", Amount = 1, Price = 600, SourceActionId = Guid.NewGuid(),
                Skeleton = { [Guid.NewGuid()] = new OrderProduct(Guid.NewGuid(), new Product(Borscht, "", 0, 0, "")), [Guid.NewGuid()] = new OrderProduct(Guid.NewGuid(), new Product(Tea, "", 0, 0, "")) }
            };

            await _plugin.CallJson("POST", $"/api/v1/orders/{order}/guests/{guests[0]}/combos", combo, 204);
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/combos/{combo.Id}/amount?value=2", expected: 204);
            Assert.Equal(2, Front(order).Combos.Single().Amount);
            // Raising the combo to 2 also raises each of its two items to 2.
            Assert.Equal(new[] { 2m, 2m }, Front(order).Items.Select(x => x.Amount));
            await _plugin.CallJson("DELETE", $"/api/v1/orders/{order}/combos/{combo.Id}", expected: 204);

            Assert.Empty(Front(order).Combos);
            // Deleting the combo removes its items along with it.
            Assert.Empty(Front(order).Items);
        }

        [Fact]
        public async Task AddsDiscountsWithAndWithoutASumAndRemovesOne()
        {
            var (order, guests) = await NewOrder(Table1, "Anna");
            await AddItem(order, guests[0], Pelmeni, 2);

            var percent = await _plugin.CallJson("POST", $"/api/v1/orders/{order}/discounts?discountId={Staff20}");
            var withSum = await _plugin.CallJson("POST", $"/api/v1/orders/{order}/discounts?discountId={FreeSum}&sum=50");
            var left = await _plugin.CallJson("DELETE", $"/api/v1/orders/{order}/discounts/{Staff20}");

            // Two Pelmeni cost 840; the 20 percent staff discount gives 840 × 0.2 = 168, written
            // as -168.
            Assert.Equal(-168m, percent[0].GetProperty("sum").GetDecimal());
            Assert.Equal(2, withSum.GetArrayLength());
            Assert.Equal(FreeSum, left.EnumerateArray().Single().GetProperty("discountId").GetGuid());
            // With the percent discount removed and the 50 sum discount left, the result is 840 −
            // 50 = 790.
            Assert.Equal(790m, Front(order).ResultSum);
        }

        [Fact]
        public async Task AddsACopertoForAGuest()
        {
            var (order, guests) = await NewOrder(Table1, "Anna");
            var coperto = new OrderCoperto(Guid.NewGuid(), new Product(Pelmeni, "", 0, 0, "")) { Amount = 1, Comment = "Bread" };

            await _plugin.CallJson("POST", $"/api/v1/orders/{order}/guests/{guests[0]}/coperto", coperto, 204);

            Assert.Equal("Bread", Item(order, coperto.Id).Comment.Comment);
        }

        [Fact]
        public async Task CooksACourseAndAnItemServesAndUnservesIt()
        {
            var (order, guests) = await NewOrder(Table1, "Anna");
            var soup = await AddItem(order, guests[0], Borscht);
            var tea = await AddItem(order, guests[0], Tea);
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/{soup}/course?value=Second", expected: 204);

            // Course 2 holds only the soup, set to Second above, so cooking the course starts the
            // soup; the tea is started by its own item call.
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/courses/2/cook", expected: 204);
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/{tea}/cook", expected: 204);
            Assert.Equal((OrderItemStatus.CookingStarted, OrderItemStatus.CookingStarted), (Item(order, soup).Status, Item(order, tea).Status));
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/{soup}/serve", expected: 204);
            Assert.Equal(OrderItemStatus.Served, Item(order, soup).Status);
            // Unserving returns the soup to CookingStarted, not to its status before cooking.
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/{soup}/unserve", expected: 204);

            Assert.Equal(OrderItemStatus.CookingStarted, Item(order, soup).Status);
            // The kitchen order made from this order is read from the server's repository by the
            // front's kitchen-order id, and it holds both items.
            var kitchen = Program.Services.GetRequiredService<IKitchenOrderRepository>().TryGet(PluginContext.Operations.GetKitchenOrders().Single(x => x.BaseOrderId == order).Id);
            Assert.Equal(2, kitchen.Items.Count);
        }

        [Fact]
        public async Task VerifiesAMarkingCodeSetsItOnTheItemAndSkipsScanning()
        {
            var (order, guests) = await NewOrder(Table1, "Anna");
            var water = await AddItem(order, guests[0], Water);
            // Its GTIN is 04600000000039, which must match the water product for verify to
            // succeed.
            const string code = "0104600000000039215abcdef";

            var verified = await _plugin.CallJson("GET", $"/api/v2/marking/verify?productId={Water}&markingCode={code}");
            // The GTIN returned by verify is passed as reqId when the code is set on the item.
            await _plugin.CallJson("PATCH", $"/api/v1/orders/{order}/items/{water}?markingCode={code}&reqId={verified.GetProperty("gtin").GetString()}", expected: 204);
            var read = await _plugin.CallJson("GET", $"/api/v1/orders/{order}");
            Assert.Equal(code, read.GetProperty("guests")[0].GetProperty("items")[0].GetProperty("markingCode").GetString());
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/skip-scanning-marking-codes", expected: 204);
        }

        [Fact]
        public async Task FrontChangesReachTheRepositoryMyTablesAndFillTheGtinOfACodedItem()
        {
            var (order, guests) = await NewOrder(Table1, "Anna");
            // The product is added on the front host, not through a route, so the assertions check
            // the front's change events.
            _plugin.Host.AddProduct(Front(order).Number, "202", 1);
            var repository = Program.Services.GetRequiredService<IOrderRepository>();

            Assert.Equal(Front(order).Revision, repository.Get(order).FrontOrder.Revision);
            Assert.Contains(Table1, Program.Services.GetRequiredService<WaiterServer.Application.IMyTables>().Get(Vera));
            // Product "202" carries marking data, and its GTIN is written into the order's
            // external data under that key.
            Assert.Contains("04600000000022", PluginContext.Operations.TryGetOrderExternalDataByKey(Front(order), "CommonMarkAlcoholMarkingPlugin"));
            _plugin.Host.DeleteOrder(Front(order).Number);
            // Deleting the order on the front also removes it from the repository.
            Assert.Null(repository.TryGet(order));
        }

        [Fact]
        public async Task AnOrderClosedOnTheFrontReachesThePastOrders()
        {
            var pastOrders = Program.Services.GetRequiredService<WaiterServer.Application.PersonalSales.IPastOrdersService>();
            var (from, to) = (DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1));
            // Called once before the order exists, in the same window the later polls use.
            await pastOrders.GetPastOrders(from, to);
            var (order, guests) = await NewOrder(Table1, "Anna");
            await AddItem(order, guests[0], Caesar, 3);

            _plugin.Host.Pay(Front(order).Number, "Cash");

            // Three Caesar salads at 390 each sum to 1170, which together with Vera as waiter
            // identifies this order among the past orders.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => pastOrders.GetPastOrders(from, to).Result.Any(x => x.Sum == 1170m && x.WaiterId == Vera), TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task KitchenReadinessReachesTheKitchenRepository()
        {
            var (order, guests) = await NewOrder(Table1, "Anna");
            var soup = await AddItem(order, guests[0], Borscht);
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/items/print", new[] { soup }, 204);

            // The item was printed first, so a kitchen order exists for cooking to mark as Ready.
            _plugin.Host.CookItem(order, soup);

            var kitchenOrder = PluginContext.Operations.GetKitchenOrders().Single(x => x.BaseOrderId == order);
            var stored = Program.Services.GetRequiredService<IKitchenOrderRepository>().TryGet(kitchenOrder.Id);
            Assert.Equal(Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus.Ready, stored.Items.Single().ProcessingStatus);
        }

        [Fact]
        public async Task AnUnknownOrderAnswersNotFoundProblemDetails()
        {
            var missing = Guid.NewGuid();

            var problem = await _plugin.CallJson("PUT", $"/api/v1/orders/{missing}/comment?value=x", expected: 404);

            // The detail names the missing order id.
            Assert.Equal($"Order with id {missing} not found.", problem.GetProperty("detail").GetString());
        }

        [Fact]
        public async Task AProductNotInTheMenuIsRefusedAndTheOrderStaysAsItWas()
        {
            var (order, guests) = await NewOrder(Table1, "Anna");

            // A fresh product id is not in the menu.
            var problem = await _plugin.CallJson("POST", $"/api/v1/orders/{order}/guests/{guests[0]}/items",
                new OrderProduct(Guid.NewGuid(), new Product(Guid.NewGuid(), "", 0, 0, "")), 500);

            // The error surfaces as 500 with the exception name as the problem type, and no item
            // is added.
            Assert.Equal("EntityNotFoundException", problem.GetProperty("type").GetString());
            Assert.Empty(Front(order).Items);
        }

        [Fact]
        public async Task AnOrderOnTheFrontsPaymentScreenIsInUseButOneOnItsEditScreenIsEditedThere()
        {
            var (order, _) = await NewOrder(Table1, "Anna");
            var number = Front(order).Number;

            // On the front's edit screen the order can still be changed through the route.
            _plugin.Host.OpenOrder(number);
            await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/comment?value=Edited");
            Assert.Equal("Edited", Front(order).Comment);
            _plugin.Host.ShowScreen(new Brarovo.Front.Api.Host.PaymentScreen(Front(order)));
            // While the order is on the payment screen, the route answers 423 "Object is in use.".
            var problem = await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/comment?value=Late", expected: 423);
            // Called before the asserts, so a failing assert does not leave the order on the
            // payment screen for later tests.
            _plugin.Host.ShowMainScreen();

            Assert.Equal("Object is in use.", problem.GetProperty("title").GetString());
        }

        [Fact]
        public async Task AnEditOfAnOrderChangedBySomeoneElseIsResubmittedOnItsNewRevision()
        {
            var (order, _) = await NewOrder(Table1, "Anna");
            // Snapshots the order before the front adds an item, so the editor starts from an
            // outdated revision.
            var stale = new PluginOrder(Front(order));
            _plugin.Host.AddProduct(Front(order).Number, "101", 1);

            Program.Services.GetRequiredService<IOrderEditorFactory>()
                .Create(stale, PluginContext.Operations.AuthenticateByPin(PluginFixture.WaiterPin))
                .ChangeComment("Late but kept");

            // The comment is applied on top of the current revision: the comment is set and the
            // front's added item is kept.
            Assert.Equal(("Late but kept", 1), (Front(order).Comment, Front(order).Items.Count));
        }
    }
}
