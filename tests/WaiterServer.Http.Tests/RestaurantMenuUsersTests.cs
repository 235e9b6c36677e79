/*
 * These tests call the plug-in's restaurant, menu, stock, user and sales routes in two ways.
 * Routes that need a waiter go through the fixture's in-process pipeline via SendAsWaiter, with
 * the waiter's principal already set. The tests expect other routes to answer plain loopback HTTP
 * through Api without one. Every test shares one PluginFixture, so front state carries from test
 * to test: logins, the cafe session, orders, reserve statuses and the out-of-stock list. The
 * fixture calls WriteCopertoConfig before it creates the plug-in.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Brd;
using Microsoft.Extensions.DependencyInjection;
using WaiterServer.Application.MenuService;
using Xunit;
using static WaiterServer.Http.Tests.PluginFixture;

namespace WaiterServer.Http.Tests
{
    /// <summary>Restaurant, menu, stock, users and personal-sales routes against the in-memory front's data.</summary>
    [Collection(PluginCollection.Name)]
    public class RestaurantMenuUsersTests
    {
        /// <summary>
        /// The fixture logs this waiter in, so Get and Send act with an open session unless a test
        /// has logged the waiter out.
        /// </summary>
        private const string Waiter = PluginFixture.WaiterPin;
        /// <summary>
        /// Ids of the front's data built by G, which pads the tail to four digits and appends it to
        /// the shared prefix; for example, G("3102") is the table 2 that the fixture's convention
        /// gives.
        /// </summary>
        private static readonly Guid Hall = G("3001"), Table2 = G("3102"), Borscht = G("4101"), Tea = G("4201"), SourCream = G("4301");
        private readonly PluginFixture _plugin;

        public RestaurantMenuUsersTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        /// <summary>
        /// The cover-charge plug-in's config.xml beside the plug-in's configs directory, as the front installs it
        /// (the plug-in reads it once, at first use: the fixture writes it before the plug-in starts).
        /// </summary>
        internal static void WriteCopertoConfig(string configsDirectory)
        {
            // The cover-charge folder goes in the parent of the configs directory, beside it
            // rather than inside it. CreateDirectory also returns the folder when it already
            // exists.
            var folder = Directory.CreateDirectory(Path.Combine(Directory.GetParent(configsDirectory)!.FullName, "Brarovo.Front.Api.Coperto"));
            // The XML pairs the Hall section with Borscht and lists Borscht among the product ids,
            // which CopertoIsTheCoverChargePluginsConfigurationOfProductsInTheMenu reads back
            // through the route.
            File.WriteAllText(Path.Combine(folder.FullName, "config.xml"),
                $"<config><IsActive>true</IsActive><SectionIdsToProductIds><i><SectionId>{Hall}</SectionId><ProductId>{Borscht}</ProductId></i></SectionIdsToProductIds>" +
                $"<ProductIds><id>{Borscht}</id><id>{Guid.Empty}</id></ProductIds></config>");
        }

        /// <summary>
        /// The body is parsed whatever the status, so a call that expects 404 or 400 still needs a
        /// JSON body, or JsonDocument.Parse throws. The document is not disposed, so the returned
        /// element stays readable.
        /// </summary>
        private async Task<JsonElement> Get(string path, int expected = 200)
        {
            var (status, body) = await _plugin.SendAsWaiter("GET", path, Waiter);
            Assert.True(expected == status, $"GET {path}: {status} {body}");
            return JsonDocument.Parse(body).RootElement;
        }

        /// <summary>
        /// Only the status is kept, for routes that answer 204 with no body.
        /// </summary>
        private async Task<int> Send(string method, string path) => (await _plugin.SendAsWaiter(method, path, Waiter)).Status;

        /// <summary>
        /// Every element must have a "name" property, or GetProperty throws and the test fails.
        /// </summary>
        private static string[] Names(JsonElement list) => list.EnumerateArray().Select(x => x.GetProperty("name").GetString()).ToArray();

        /// <summary>
        /// Logs the waiter in again, because an earlier test may have logged out. It opens the cafe
        /// session only when none exists, since the front's session is shared by every test.
        /// </summary>
        private void OpenCafeSession()
        {
            _plugin.Host.Login(Waiter);
            if (_plugin.Host.CafeSession == null)
                _plugin.Host.OpenCafeSession();
        }

        [Fact]
        public async Task RestaurantInfoNamesTheCompanyAndTheTerminalsGroupWithoutAWaiter()
        {
            // Plain HTTP with no principal: the info route answers without a waiter.
            var info = JsonDocument.Parse(await _plugin.Api.GetStringAsync("api/v1/restaurant/info")).RootElement;

            Assert.Equal("Demo company", info.GetProperty("companyName").GetString());
            Assert.Equal("Main hall", info.GetProperty("terminalsGroupName").GetString());
        }

        [Fact]
        public async Task ConfigurationComesFromTheFrontAndTheRefusedProfessionalLicenceDisablesStockEditing()
        {
            var configuration = await Get("/api/v1/restaurant/configuration");

            Assert.Equal("D-01", configuration.GetProperty("departmentCode").GetString());
            Assert.Equal("Starters", configuration.GetProperty("customCourseNames").GetProperty("First").GetString());
            // False because the professional licence is refused, so stock editing is not offered.
            Assert.False(configuration.GetProperty("outOfStockListEditingEnabled").GetBoolean());
            Assert.Equal(new[] { "Dine in", "Take away" }, Names(configuration.GetProperty("orderTypes"))); // the dine-in service type's
        }

        [Fact]
        public async Task DeletionReasonsAreTheActiveRemovalTypes()
        {
            var reasons = await Get("/api/v1/restaurant/deletionReasons");

            Assert.Equal(new[] { "Guest refused", "Waiter mistake" }, Names(reasons));
        }

        [Fact]
        public async Task TablesListTheSectionsAndTheTablesOfTheWaitersOpenOrdersUntilTheSessionCloses()
        {
            // The waiter's new order on table 2 is what puts Table2 into myTables.
            OpenCafeSession();
            _plugin.Host.CreateOrder(2);
            var tables = await Get("/api/v1/restaurant/tables");

            Assert.Equal(new[] { "Hall", "Terrace" }, Names(tables.GetProperty("sections")));
            Assert.Equal(3, tables.GetProperty("sections")[0].GetProperty("tables").GetArrayLength());
            Assert.Contains(Table2, tables.GetProperty("myTables").EnumerateArray().Select(x => x.GetGuid()));

            // Logging out and back in starts a new user session, and myTables then counts only
            // that session's orders, so it is empty.
            _plugin.Host.Logout();
            _plugin.Host.Login(Waiter);
            Assert.Equal(0, (await Get("/api/v1/restaurant/tables")).GetProperty("myTables").GetArrayLength());
        }

        [Fact]
        public async Task CopertoIsTheCoverChargePluginsConfigurationOfProductsInTheMenu()
        {
            var coperto = await Get("/api/v1/restaurant/coperto");

            Assert.Equal(new[] { Borscht }, coperto.GetProperty("products").EnumerateArray().Select(x => x.GetGuid()));
            Assert.Equal(Hall, coperto.GetProperty("sections")[0].GetProperty("sectionId").GetGuid());
        }

        [Fact]
        public async Task DiscountsAreTheDiscountTypesNotDeleted()
        {
            var names = Names(await Get("/api/v1/discounts"));

            Assert.Contains("Staff 20%", names);
            Assert.DoesNotContain("Old promo", names);
        }

        [Fact]
        public async Task BookingsAreTheOpenReservesAndFollowTheFrontsChanges()
        {
            Guid[] Ids(JsonElement bookings) => bookings.EnumerateArray().Select(x => x.GetProperty("id").GetGuid()).ToArray();
            var before = Ids(await Get("/api/v1/bookings"));

            // Closing reserve 7004 on the front must drop it from the next bookings answer.
            // Reserve 7003 is absent even before the change because it is not open.
            _plugin.Host.ChangeReserve(G("7004"), r => r.Status = ReserveStatus.Closed);
            var after = Ids(await Get("/api/v1/bookings"));

            Assert.Contains(G("7004"), before);
            Assert.DoesNotContain(G("7003"), before);
            Assert.DoesNotContain(G("7004"), after);
        }

        [Fact]
        public async Task MenuIsBuiltFromTheFrontsGroupsSizesModifiersAndQuickMenu()
        {
            // The menu is fetched over loopback without a waiter.
            var menu = JsonDocument.Parse(await _plugin.Api.GetStringAsync("api/v1/restaurant/menu")).RootElement;

            var kitchen = menu.GetProperty("productGroups").EnumerateArray().Single(g => g.GetProperty("name").GetString() == "Kitchen");
            // Kitchen has the single child group Desserts, and Sauces does not appear at the top
            // level.
            Assert.Equal(new[] { "Desserts" }, Names(kitchen.GetProperty("productGroups")));
            Assert.DoesNotContain("Sauces", Names(menu.GetProperty("productGroups")));
            var teaSizes = menu.GetProperty("productsSizes").GetProperty(Tea.ToString());
            Assert.Equal(new[] { "Small", "Large" }, Names(teaSizes));
            // Sizes keep the front's order, so index 1 is Large, priced 180.
            Assert.Equal(180m, teaSizes[1].GetProperty("price").GetDecimal());
            Assert.Equal(SourCream, menu.GetProperty("productSimpleModifiers").GetProperty(Borscht.ToString())[0].GetProperty("productId").GetGuid());
            Assert.Equal(2, menu.GetProperty("productGroupModifiers").GetProperty(Borscht.ToString())[0].GetProperty("modifiers").GetArrayLength());
            Assert.Equal(2, menu.GetProperty("quickMenu").GetProperty(Hall.ToString())[0].GetProperty("items").GetArrayLength());
            // The date route must answer the same build time that the full menu carries.
            Assert.Equal(menu.GetProperty("date").GetDateTime(), (await Get("/api/v1/restaurant/menu/date")).GetProperty("date").GetDateTime());
        }

        [Fact]
        public async Task BarcodeFindsTheProductAlsoWithLeadingZerosAndAnUnknownOneAnswersNotFound()
        {
            // A 13-digit barcode, and below it the same code with two leading zeros, both resolve
            // to Borscht; the unknown "123" answers 404.
            Assert.Equal(Borscht, (await Get("/api/v1/restaurant/menu/items?barcode=4600000000017")).GetGuid());
            Assert.Equal(Borscht, (await Get("/api/v1/restaurant/menu/items?barcode=004600000000017")).GetGuid());
            await Get("/api/v1/restaurant/menu/items?barcode=123", 404);
        }

        [Fact]
        public async Task ProductDescriptionHasFoodValuesAndAllergens()
        {
            var description = await Get($"/api/v1/restaurant/menu/product-description?productId={Borscht}");

            Assert.Equal("Beet soup with beef", description.GetProperty("description").GetString());
            Assert.Equal(65m, description.GetProperty("caloricity").GetDecimal());
            Assert.Equal(new[] { "Celery" }, description.GetProperty("allergens").EnumerateArray().Select(x => x.GetString()));
        }

        [Fact]
        public async Task MenuUpdateRunsInTheBackgroundAndAnswersConflictWhileOneRuns()
        {
            // An update that is still running holds the provider's flag.
            var updating = typeof(MenuProvider).GetField("_isMenuUpdating", BindingFlags.NonPublic | BindingFlags.Static);
            // The flag is static, hence the null target. Setting it to 1 makes the route see an
            // update in progress and answer 409, and resetting it to 0 lets the next POST start
            // one and answer 204.
            updating.SetValue(null, 1);
            var whileRunning = await _plugin.Api.PostAsync("api/v1/restaurant/menu/update", null);
            updating.SetValue(null, 0);
            var started = await _plugin.Api.PostAsync("api/v1/restaurant/menu/update", null);

            Assert.Equal(HttpStatusCode.Conflict, whileRunning.StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, started.StatusCode);
            // The update ends: a later one runs again.
            Assert.True(SpinWait.SpinUntil(() => Program.Services.GetRequiredService<IMenuProvider>().TryUpdateMenu(), 10000));
        }

        [Fact]
        public void UpdateMenuButtonOnTheFrontUpdatesTheMenuAndSaysSo()
        {
            // The update reports from another thread, so the writer is wrapped with
            // TextWriter.Synchronized.
            var output = new StringWriter();
            var saved = _plugin.Host.Output;
            _plugin.Host.Output = TextWriter.Synchronized(output);
            try
            {
                // The button's callback is invoked directly with a tuple of nulls, as the front
                // would call it.
                _plugin.Host.GetButtons().Single(b => b.Caption == "Update menu").PluginsMenuCallback((null, null));
                Assert.True(SpinWait.SpinUntil(() => output.ToString().Contains("Menu updated"), 10000), output.ToString());
            }
            finally
            {
                // Restored in finally so later tests write to the fixture's own output even when
                // the wait fails.
                _plugin.Host.Output = saved;
            }
        }

        [Fact]
        public async Task OutOfStockListIsEditedOnTheFrontThroughTheRoutes()
        {
            // Null when Borscht is not on the list, so "absent" differs from an amount of 0.
            decimal? Amount(JsonElement list) =>
                list.EnumerateArray().Where(x => x.GetProperty("id").GetGuid() == Borscht).Select(x => (decimal?)x.GetProperty("amount").GetDecimal()).SingleOrDefault();

            // POST adds Borscht with amount 0, PUT sets it to 3, and DELETE removes it. The
            // outofstocklist and stoplist routes read the same list.
            Assert.Equal(204, await Send("POST", $"/api/v1/restaurant/out-of-stock-list/{Borscht}"));
            var added = Amount(await Get("/api/v1/restaurant/outofstocklist"));
            Assert.Equal(204, await Send("PUT", $"/api/v1/restaurant/out-of-stock-list/{Borscht}?amount=3"));
            var changed = Amount(await Get("/api/v1/restaurant/stoplist"));
            Assert.Equal(204, await Send("DELETE", $"/api/v1/restaurant/out-of-stock-list/{Borscht}"));

            Assert.Equal(0m, added);
            Assert.Equal(3m, changed);
            Assert.Null(Amount(await Get("/api/v1/restaurant/outofstocklist")));
        }

        [Fact]
        public async Task LoginOfAUserWithoutAnOpenSessionIsForbiddenWithTheUser()
        {
            // Pin 2222 belongs to a user with no open session: 403, and the body names that user.
            var response = await _plugin.Api.PostAsync("api/v1/users/login",
                new StringContent("{\"userPin\":\"2222\"}", Encoding.UTF8, "application/json"));

            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("Boris (cashier)", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task UsersWithAnOpenSessionRolesAndLogout()
        {
            var vera = _plugin.Host.Users.Single(x => x.Pin == Waiter);
            // The response is ignored; the refused login must not open the cashier's session, so
            // the cashier stays out of the list.
            await _plugin.Api.PostAsync("api/v1/users/login", new StringContent("{\"userPin\":\"2222\"}", Encoding.UTF8, "application/json"));
            var open = Names(await Get("/api/v1/users?sessionIsOpen=true"));

            Assert.Contains(vera.Name, open);
            Assert.DoesNotContain("Boris (cashier)", open);
            Assert.Equal(new[] { "Waiter", "Bartender" }, (await Get("/api/v1/user/roles")).EnumerateArray().Select(x => x.GetString()));
            // Logs the fixture's waiter out on the plug-in; OpenCafeSession logs the waiter back
            // in for the tests that call it.
            Assert.Equal(204, await Send("POST", $"/api/v1/users/{vera.Id}/logout"));
        }

        [Fact]
        public async Task AuthenticatePluginAnswersOkWithATokenAndNotFoundWithout()
        {
            // Any token value selects the action; only its absence changes routing.
            var withToken = await _plugin.Api.PostAsync("api/v1/authenticatePlugin?token=abc", null);
            var without = await _plugin.Api.PostAsync("api/v1/authenticatePlugin", null);

            Assert.Equal(HttpStatusCode.OK, withToken.StatusCode);
            // Web API selects no action without the required query parameter.
            Assert.Equal(HttpStatusCode.NotFound, without.StatusCode);
        }

        [Fact]
        public async Task PersonalSalesAreTheWaitersClosedOrdersAndATooLongIntervalIsRefused()
        {
            // The cafe session must be open before orders can be created and paid.
            OpenCafeSession();
            // An order closed without a waiter counts for nobody and leaves the waiter's sales whole.
            var waiterless = _plugin.Host.CreateOrder(2);
            _plugin.Host.AddProduct(waiterless.Number, "101", 1);
            // The waiter is cleared through an edit session submitted with the waiter's
            // credentials, so the order closes with no waiter.
            var session = _plugin.Host.Operations.CreateEditSession();
            session.ChangeOrderWaiter(_plugin.Host.Operations.GetOrderById(waiterless.Id), null);
            _plugin.Host.Operations.SubmitChanges(session, _plugin.Host.Operations.AuthenticateByPin(WaiterPin));
            _plugin.Host.Pay(waiterless.Number, "Cash");
            var order = _plugin.Host.CreateOrder(1);
            // Two of product 102 on table 1 by the logged-in waiter; paying closes it, and the
            // one-hour window answers it with sum 840.
            _plugin.Host.AddProduct(order.Number, "102", 2);
            _plugin.Host.Pay(order.Number, "Cash");
            var now = DateTime.Now;
            // The "s" format writes local time as yyyy-MM-ddTHH:mm:ss with no offset.
            string Query(DateTime from, DateTime to) => $"/api/v1/personalSales?from={from:s}&to={to:s}";

            var sales = await Get(Query(now.AddHours(-1), now.AddHours(1)));
            // An eight-day interval exceeds the allowed length and answers 400.
            await Get(Query(now.AddDays(-8), now), 400);

            Assert.Contains(840m, sales.GetProperty("closedOrders").EnumerateArray().Select(x => x.GetProperty("sum").GetDecimal()));
        }
    }
}
