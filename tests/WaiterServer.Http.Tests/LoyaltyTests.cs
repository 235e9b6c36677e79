using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.Integrations.Card5;
using WaiterServer.Application.LoyaltySystems;
using WaiterServer.Application.LoyaltySystems.TrustedGuest;
using WaiterServer.Infrastructure.Servers.Card5;
using Xunit;
using static WaiterServer.Http.Tests.PluginFixture;

namespace WaiterServer.Http.Tests
{
    /// <summary>
    /// The loyalty routes through the real plug-in, with the loyalty stand-in servers
    /// started in process and the plug-in's settings pointing at them.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class LoyaltyTests : IDisposable
    {
        /// <summary>
        /// Payment type ids written into the Card5 settings; paymentLimits answers and
        /// GetPaymentTypes are checked by these same ids.
        /// </summary>
        private static readonly Guid Card5Bonus = G("6004"), Card5Deposit = G("6005");
        private const string Card5Url = "http://127.0.0.1:7001", ExternalUrl = "http://127.0.0.1:8141/", PlantUrl = "http://127.0.0.1:8151";
        private readonly PluginFixture _plugin;
        private readonly List<IDisposable> _servers = new();

        public LoyaltyTests(PluginFixture plugin) => _plugin = plugin;

        /// <summary>
        /// Data files are looked up in the test assembly's output directory.
        /// </summary>
        private static string Data(string file) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);

        /// <summary>
        /// Returns the server it is given, so the caller keeps its concrete type for Balance or
        /// Log.
        /// </summary>
        private T Start<T>(T server) where T : IDisposable
        {
            _servers.Add(server);
            return server;
        }

        /// <summary>Writes the loyalty settings to the plug-in's config file and has the plug-in read it again.</summary>
        private void UseLoyalty(bool card5 = false, bool external = false, bool plant = false, string card5Url = Card5Url)
        {
            // The existing config is read first so that only its Loyalty section is replaced and
            // the other settings survive.
            var config = JObject.Parse(File.ReadAllText(_plugin.ConfigFile));
            config["Loyalty"] = JObject.FromObject(new
            {
                CardLoyalty = new { Enabled = card5, Url = card5Url, UserName = "waiter-local", UserSecret = "local-secret", BonusPaymentTypeId = Card5Bonus, DepositPaymentTypeId = Card5Deposit,
                    Advanced = new { Url = Card5Url + "/advanced/guest/", AuthorizationHeader = "local-advanced-key" } },
                ExternalLoyalty = new { Enabled = external, Url = ExternalUrl, WaiterPin = "7007" },
                LoyaltyPlant = new { Enabled = plant, Url = PlantUrl }
            });
            // With no arguments every system is written as disabled. card5Url moves only the main
            // Card5 URL; the Advanced URL stays at Card5Url.
            _plugin.WriteConfig(config.ToString());
        }

        public void Dispose()
        {
            // The servers are closed before the settings are reset.
            _servers.ForEach(x => x.Dispose());
            // Turns all three systems off again for whichever test runs next.
            UseLoyalty();
        }

        /// <summary>
        /// Clone gives an element that no longer depends on the parsed document.
        /// </summary>
        private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

        /// <summary>The "loyalty" part of the multipart answer.</summary>
        private static JsonElement Loyalty(string multipart) =>
            Json(Regex.Match(multipart, @"name=loyalty\r\n(?:[^\r\n]+\r\n)*\r\n(.*?)\r\n--", RegexOptions.Singleline).Groups[1].Value);

        /// <summary>
        /// Null when the order has no client; SingleOrDefault throws if there is more than one.
        /// </summary>
        private static Brarovo.Front.Api.Data.Brd.IClient Client(Guid order) =>
            PluginContext.Operations.GetOrderById(order).Clients.SingleOrDefault();

        /// <summary>
        /// With loyalty off, linking by card still finds the front client, but no wallets come back
        /// and bonusSum is zero.
        /// </summary>
        [Fact]
        public async Task WithNoLoyaltySystemAFrontClientIsLinkedByCardReadAndUnlinked()
        {
            UseLoyalty();
            var order = _plugin.NewOrder(3, "101").Id;

            var linked = Loyalty(await _plugin.Call("PUT", $"/api/v1/orders/{order}/loyalty/client?identifier=CARD-1001"));
            Assert.Equal("Irina", Client(order).Name);
            Assert.Empty(linked.GetProperty("wallets").EnumerateArray());
            Loyalty(await _plugin.Call("GET", $"/api/v1/orders/{order}/loyalty/client"));
            Assert.Equal(0m, (await _plugin.CallJson("GET", $"/api/v1/orders/{order}/loyalty/paymentLimits")).GetProperty("bonusSum").GetDecimal());
            Assert.Equal(JsonValueKind.Object, (await _plugin.CallJson("GET", $"/api/loyalty/forOrder/{order}")).ValueKind);

            // After DELETE the order has no client, so GET answers 204 with no loyalty part.
            await _plugin.Call("DELETE", $"/api/v1/orders/{order}/loyalty/client", expected: 204);
            Assert.Null(Client(order));
            await _plugin.Call("GET", $"/api/v1/orders/{order}/loyalty/client", expected: 204);
        }

        /// <summary>
        /// Three refusals: an unknown identifier gives 400 naming ClientIdentifier, an unknown
        /// order gives 404, and a check-in with an unknown scanned value gives 400.
        /// </summary>
        [Fact]
        public async Task AnUnknownClientOrOrderIsRefused()
        {
            UseLoyalty();
            var order = _plugin.NewOrder(3, "101").Id;

            Assert.Contains("ClientIdentifier", await _plugin.Call("PUT", $"/api/v1/orders/{order}/loyalty/client?identifier=NO-SUCH-CARD", expected: 400));
            await _plugin.Call("PUT", $"/api/v1/orders/{Guid.NewGuid()}/loyalty/client?identifier=CARD-1001", expected: 404);
            await _plugin.Call("POST", "/api/op/checkin", new WaiterCheckinRequest { OrderId = order, ScannedValue = "NO-SUCH-CARD" }, expected: 400);
        }

        /// <summary>
        /// No UseLoyalty call: the test runs on the settings as they stand, which after any other
        /// test's Dispose means every system is off.
        /// </summary>
        [Fact]
        public async Task CombosOfferedAreTheGroupsOfTheActiveCombos()
        {
            var order = _plugin.NewOrder(3, "101").Id;

            var combos = (await _plugin.CallJson("GET", $"/api/v1/orders/{order}/loyalty/combo")).EnumerateArray().Select(x => x.GetProperty("name").GetString());

            Assert.Equal(new[] { "Lunch: Soup", "Lunch: Main" }, combos);
        }

        /// <summary>
        /// Trace: the order is 700; the bonus wallet holds 300, and 300 is under 50% of 700 (350),
        /// so the limit is 300; the deposit of 1000 is capped at 700.
        /// </summary>
        [Fact]
        public async Task Card5LinksItsGuestGivesWalletsLimitsAndPaymentTypesThatPayTheOrder()
        {
            var card5 = Start(new Card5Server.Card5Server(Card5Url, Data("card5-data.json")));
            UseLoyalty(card5: true);
            var order = _plugin.NewOrder(3, "101", "101").Id; // 700

            var loyalty = Loyalty(await _plugin.Call("PUT", $"/api/v1/orders/{order}/loyalty/client?identifier=500001"));
            Assert.Equal("+79990000001", Client(order).Phones.Single().Value); // the POS guest, made a front client
            Assert.Equal(new[] { 300m, 1000m }, loyalty.GetProperty("wallets").EnumerateArray().Select(x => x.GetProperty("balance").GetDecimal()));
            Assert.Contains("earns 35", loyalty.GetProperty("loyaltyResult").GetProperty("programResults")[0].GetProperty("upsales")[0].GetProperty("suggestionText").GetString());

            var limits = await _plugin.CallJson("GET", $"/api/v1/orders/{order}/loyalty/paymentLimits");
            Assert.Equal(300m, limits.GetProperty("paymentLimits").GetProperty(Card5Bonus.ToString()).GetDecimal()); // bonus: balance 300 < 50% of 700
            Assert.Equal(700m, limits.GetProperty("paymentLimits").GetProperty(Card5Deposit.ToString()).GetDecimal()); // deposit 1000, capped by the order's sum
            Assert.Equal((300m, 700m), (limits.GetProperty("bonusSum").GetDecimal(), limits.GetProperty("depositSum").GetDecimal()));
            Assert.Equal(new[] { Card5Bonus, Card5Deposit }, Program.Services.GetRequiredService<ILoyaltySystem>().GetPaymentTypes().Select(x => x.Id));

            // The waiters' app pays with both: the front's Card5 payment system takes them from the guest's wallets.
            await _plugin.Call("POST", "/api/op/payorder/3333", new OrderPaymentDataRequestDto { OrderId = order, AddedPayments = {
                new PaymentItemDto { PaymentType = Card5Bonus, Amount = 300m }, new PaymentItemDto { PaymentType = Card5Deposit, Amount = 400m } } }, 204);
            // After paying 300 bonus and 400 deposit, the two wallets hold 300 − 300 = 0 and 1000
            // − 400 = 600.
            Assert.Equal((0m, 600m), (card5.Balance(Guid.Parse("a479b981-8fd3-4630-a416-b4e1963860a2")), card5.Balance(Guid.Parse("d886436f-d99c-4dc2-8363-fd322e017bd5"))));
        }

        /// <summary>
        /// Calls the POS server service directly rather than through HTTP routes, using the guest
        /// with phone +79990000002 and one wallet of 40.
        /// </summary>
        [Fact]
        public async Task Card5PosServerFindsTheGuestSendsTheOrderAndTakesPaymentFromTheWallets()
        {
            var card5 = Start(new Card5Server.Card5Server(Card5Url, Data("card5-data.json")));
            UseLoyalty(card5: true);
            var order = _plugin.NewOrder(3, "101", "101").Id; // 700
            var pos = Program.Services.GetRequiredService<ICard5PosServer>();

            Assert.Equal("500002", (await pos.FindClient("+79990000002")).CardNumber);
            Assert.Equal(40m, (await pos.GetWallets("500002")).UserWallets.Single().Balance);
            Assert.Contains("Boris earns 35", (await pos.UpdateOrder(order)).ProgramResults[0].Upsales[0].SuggestionText);
            var wallets = await pos.GetPaymentLimits(order);
            Assert.Equal(40m, wallets.Single().MaxPayment);
            // PayOrder checks the amount against the MaxPayment in the wallets it is given, so 30
            // is refused against 20.
            wallets.Single().MaxPayment = 20; // a limit the app got before the guest's balance grew
            await Assert.ThrowsAsync<Brarovo.Front.Api.Exceptions.PaymentActionFailedException>(() => pos.PayOrder(30, order, Guid.NewGuid(), wallets));
            wallets.Single().MaxPayment = 40;
            // With the limit at 40, paying 30 leaves 40 − 30 = 10 in the guest's wallet.
            await pos.PayOrder(30, order, Guid.NewGuid(), wallets);
            Assert.Equal(10m, card5.Balance(Guid.Parse("bb1b8ecf-fb5c-473b-98d5-e5b95babd774")));
            // 500 is more than both the limit of 40 and the remaining balance of 10, so it is
            // refused.
            await Assert.ThrowsAsync<Brarovo.Front.Api.Exceptions.PaymentActionFailedException>(() => pos.PayOrder(500, order, Guid.NewGuid(), wallets));

            await Program.Services.GetRequiredService<Card5PosConnectionChecker>().CheckConnection(Card5Url);
            Assert.Equal("Petrova", (await Program.Services.GetRequiredService<Card5Advanced>().GuestFromAdvancedServer("ADV-ANNA")).LastName);
        }

        /// <summary>
        /// An unknown card makes the plug-in try finduser four times, each answered 400, with a
        /// forceSynchronize in the log; then the link fails with 500.
        /// </summary>
        [Fact]
        public async Task Card5UnknownGuestIsSyncedAndRetriedThenNotLinked()
        {
            var card5 = Start(new Card5Server.Card5Server(Card5Url, Data("card5-data.json")));
            UseLoyalty(card5: true);
            var order = _plugin.NewOrder(3, "101").Id;

            Assert.Contains("No guest linked", await _plugin.Call("PUT", $"/api/v1/orders/{order}/loyalty/client?identifier=999999", expected: 500));
            Assert.Equal(4, card5.Log.Count(x => x == "POST api/org/finduser 400"));
            Assert.Contains("POST api/v1/posConfiguration/forceSynchronize 200", card5.Log);
        }

        [Fact]
        public async Task Card5UnreachableFailsTheRequest()
        {
            UseLoyalty(card5: true, card5Url: "http://127.0.0.1:7009");
            var order = _plugin.NewOrder(3, "101").Id;

            await _plugin.Call("GET", $"/api/v1/orders/{order}/loyalty/paymentLimits", expected: 500);
            await Assert.ThrowsAnyAsync<Exception>(() => Program.Services.GetRequiredService<Card5PosConnectionChecker>().CheckConnection("http://127.0.0.1:7009"));
        }

        [Fact]
        public async Task ExternalLoyaltyChecksInGivesLoyaltyWithPhotoAndLimitsAndChecksOut()
        {
            var external = Start(new ExternalLoyaltyServer.ExternalLoyaltyServer(ExternalUrl, Data("external-loyalty-data.json")));
            UseLoyalty(external: true);
            var order = _plugin.NewOrder(3, "101").Id;

            // The server takes the check-in; the front's order gets its guest from the cashier.
            Assert.Contains("No guest linked", await _plugin.Call("POST", "/api/op/checkin", new WaiterCheckinRequest { OrderId = order, ScannedValue = "QR-ANNA" }, expected: 500));
            // Both carry the waiter pin from the settings.
            Assert.Contains($"POST orders/{order}/checkin 200 pin 7007", external.Log);
            // Links the guest as the cashier would, authenticated by the fixture's waiter pin,
            // since the check-in itself does not put a guest on the front's order.
            PluginContext.Operations.AddClientToOrder(PluginContext.Operations.GetOrderById(order), PluginContext.Operations.GetClientById(G("a001")), PluginContext.Operations.AuthenticateByPin(PluginFixture.WaiterPin));

            var multipart = await _plugin.Call("GET", $"/api/v1/orders/{order}/loyalty/client");
            Assert.Contains("name=photo", multipart);
            Assert.Equal(250m, Loyalty(multipart).GetProperty("wallets")[0].GetProperty("balance").GetDecimal());
            // The same limits are also served on the route without v1.
            Assert.Equal(250m, (await _plugin.CallJson("GET", $"/api/orders/{order}/loyalty/paymentLimits")).GetProperty("bonusSum").GetDecimal());
            // getLoyalty answers with both wallets; the second one holds 500.
            Assert.Equal(500m, (await _plugin.CallJson("POST", "/api/op/getLoyalty", new WaiterUncheckinRequest { OrderId = order })).GetProperty("wallets")[1].GetProperty("balance").GetDecimal());

            // The cashier's guest stays on the front's order: the server checks out, the plug-in's check fails.
            await _plugin.Call("POST", "/api/op/uncheckin", new WaiterUncheckinRequest { OrderId = order }, expected: 500);
            Assert.Contains($"DELETE orders/{order}/checkin 200 pin 7007", external.Log);
        }

        [Fact]
        public async Task ExternalLoyaltyRefusalOrAbsenceFailsTheCheckin()
        {
            var external = Start(new ExternalLoyaltyServer.ExternalLoyaltyServer(ExternalUrl, Data("external-loyalty-data.json")));
            UseLoyalty(external: true);
            var order = _plugin.NewOrder(3, "101").Id;

            Assert.Contains("Guest 'QR-NOBODY' not found", (await _plugin.CallJson("PUT", $"/api/v1/orders/{order}/loyalty/client?identifier=QR-NOBODY", expected: 500)).GetProperty("detail").GetString());
            external.Dispose();
            await _plugin.Call("PUT", $"/api/v1/orders/{order}/loyalty/client?identifier=QR-ANNA", expected: 500);
        }

        /// <summary>
        /// The decoder is loaded from the front's data-storage directory, so the library is copied
        /// there for this test only.
        /// </summary>
        [Fact]
        public async Task TrustedGuestCodesAreDecodedBeforeTheCheckin()
        {
            UseLoyalty();
            var order = _plugin.NewOrder(3, "101").Id;
            var library = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "TrustedGuest.dll");
            File.Copy(Data("TrustedGuest.dll"), library, true);
            // The cast to the concrete type is needed to reach its private field in the finally
            // block; it throws if another ITrustedGuestAssembly is registered.
            var assembly = (TrustedGuestAssembly)Program.Services.GetRequiredService<ITrustedGuestAssembly>();
            // A guest's code: base64 of "<issued, unix seconds>:<card>", good for five minutes.
            string Code(DateTimeOffset issued) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{issued.ToUnixTimeSeconds()}:CARD-1001"));
            try
            {
                // Ten minutes old: an age of 600 seconds is past the five-minute lifetime, so the
                // decoder answers CODE_EXPIRED.
                var expired = Code(DateTimeOffset.UtcNow.AddMinutes(-10));
                // Base64 may hold '+', '/' and '=', so the code is escaped before it goes into the
                // query string.
                Assert.Contains("expired", await _plugin.Call("PUT", $"/api/v1/orders/{order}/loyalty/client?identifier={Uri.EscapeDataString(expired)}", expected: 500));
                // '-' is not a base64 character, so decoding fails with FormatException and the
                // answer is INVALID_INVALID.
                await _plugin.Call("PUT", $"/api/v1/orders/{order}/loyalty/client?identifier=CARD-1001", expected: 500); // not a code

                // Issued now, the age is about zero, within the range from minus one minute of
                // skew to five minutes, so the decoder returns CARD-1001.
                var code = Code(DateTimeOffset.UtcNow);
                await _plugin.Call("PUT", $"/api/v1/orders/{order}/loyalty/client?identifier={Uri.EscapeDataString(code)}");
                Assert.Equal("Irina", Client(order).Name);
            }
            finally
            {
                // The decoder stays loaded for the plug-in's life: the other tests run without it.
                File.Delete(library);
                // GetField returns null if the field name does not match, and the ! then turns
                // that into a NullReferenceException.
                typeof(TrustedGuestAssembly).GetField("_method", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(assembly, null);
            }
        }

        /// <summary>
        /// The same QR code is accepted once, refused as already used on a second order, and a
        /// different code fails once LoyaltyPlant is off.
        /// </summary>
        [Fact]
        public async Task LoyaltyPlantAppliesAQrCodeOnceAndNotWhenDisabled()
        {
            Start(new LoyaltyPlantServer.LoyaltyPlantServer(PlantUrl, Data("loyaltyplant-data.json")));
            UseLoyalty(plant: true);
            var order = _plugin.NewOrder(3, "101").Id;

            var applied = await _plugin.CallJson("POST", "/api/external/loyaltyPlant/quickresponsecode", new LoyaltyPlantRequestDto { OrderId = order, QrCode = "LP-ANNA-10" });
            var again = await _plugin.CallJson("POST", "/api/external/loyaltyPlant/quickresponsecode", new LoyaltyPlantRequestDto { OrderId = Guid.NewGuid(), QrCode = "LP-ANNA-10" });
            UseLoyalty();
            var disabled = await _plugin.CallJson("POST", "/api/external/loyaltyPlant/quickresponsecode", new LoyaltyPlantRequestDto { OrderId = order, QrCode = "LP-IGOR-CARD" });

            Assert.True(applied.GetProperty("success").GetBoolean());
            Assert.Contains("already used", again.GetProperty("message").GetString());
            Assert.False(disabled.GetProperty("success").GetBoolean());
        }
    }
}
