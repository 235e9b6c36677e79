/*
 * Drives the plug-in's bill, fiscal cheque and payment endpoints in process and checks the results
 * on the front. Each test opens its own order through the shared PluginFixture and calls the HTTP
 * API as the user with a pin. It then checks the front's order status, the text the host printed
 * into _printed, or the JSON the endpoint answered. Draft payments are saved first with PUT
 * orderpayproto, and the guest bill, fiscal cheque, checkout and SBP URL endpoints read them
 * later. The fixture is shared, so a test that changes the settings file puts it back afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.Integrations.Card5;
using Xunit;
using static WaiterServer.Http.Tests.PluginFixture;

namespace WaiterServer.Http.Tests
{
    /// <summary>Bills, fiscal cheques and payment through the real plug-in and the host stand-in.</summary>
    [Collection(PluginCollection.Name)]
    public class PaymentsTests
    {
        /// <summary>
        /// Payment types of the front's data, built from their id tails with G.
        /// </summary>
        private static readonly Guid Cash = G("6001"), BankCard = G("6002");
        private const string ManagerPin = "1111";
        private readonly PluginFixture _plugin;
        /// <summary>
        /// Collects all host output for one test; xUnit makes a new instance per test, so text
        /// printed in other tests isn't seen.
        /// </summary>
        private readonly StringWriter _printed = new();

        public PaymentsTests(PluginFixture plugin)
        {
            _plugin = plugin;
            // The synchronized wrapper locks on every write, so prints from other threads cannot
            // corrupt the StringWriter.
            _plugin.Host.Output = TextWriter.Synchronized(_printed);
        }

        private void PrintFiscalChequeBy(string method)
        {
            // Parses the whole settings file and changes only one key, so every other setting is
            // written back unchanged.
            var config = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(_plugin.ConfigFile));
            config["PrintFiscalChequeBy"] = method;
            // WriteConfig swaps the file in one step and reloads the configuration, so the next
            // request sees the new method.
            _plugin.WriteConfig(config.ToString());
        }

        /// <summary>
        /// Reads the order from the front's operations, so status checks show the front's state
        /// rather than the plug-in's repository.
        /// </summary>
        private static IOrder Front(Guid order) => PluginContext.Operations.GetOrderById(order);

        /// <summary>
        /// Each tuple becomes one PaymentItemDto; a payment type may repeat, as the SBP test needs.
        /// </summary>
        private static OrderPaymentDataRequestDto Payment(Guid order, params (Guid type, decimal sum)[] items) => new()
        {
            OrderId = order,
            AddedPayments = items.Select(x => new PaymentItemDto { PaymentType = x.type, Amount = x.sum }).ToList()
        };

        [Fact]
        public async Task GuestBillIsPrintedWithTheSavedPaymentsAndCancellingItDropsThem()
        {
            var order = _plugin.NewOrder(3, "101", "102").Id;
            // Saves 770 (products 101 at 350 plus 102 at 420) as the draft payment that the bill
            // must print.
            await _plugin.Call("PUT", $"/api/op/orderpayproto/{order}", Payment(order, (BankCard, 770m)), 204);

            await _plugin.Call("PATCH", $"/api/v1/orders/{order}/guestBill", expected: 204);
            Assert.Equal(OrderStatus.Bill, Front(order).Status);
            Assert.Contains("Pelmeni x 1 = 420.00", _printed.ToString());
            Assert.Contains("Total: 770.00", _printed.ToString());

            // Cancelling the bill returns the order to New and must also clear the draft saved
            // above.
            await _plugin.Call("DELETE", $"/api/v1/orders/{order}/guestBill", expected: 204);
            Assert.Equal(OrderStatus.New, Front(order).Status);
            var checkout = await _plugin.CallJson("GET", $"/api/v1/orders/{order}/payment/checkout");
            // Every payment type in the checkout showing a sum of 0 proves the 770 on the card is
            // gone.
            Assert.All(checkout.GetProperty("paymentTypes").EnumerateArray(), x => Assert.Equal(0m, x.GetProperty("sum").GetDecimal()));
        }

        [Fact]
        public async Task BillFromTheAppKeepsTheDraughtBeerKegMarkAndVolumeFromTheAlcoholMarkingPlugin()
        {
            var order = _plugin.NewOrder(3, "101", "202").Id;
            await _plugin.Call("PATCH", $"/api/v1/orders/{order}/guestBill", expected: 204);

            // The alcohol marking plug-in keeps its data on the front order as JSON; Single means
            // only the beer 202 has an item.
            var beer = JsonDocument.Parse(PluginContext.Operations.TryGetOrderExternalDataByKey(Front(order), "AlcoholMarkingPlugin")).RootElement.GetProperty("items").EnumerateArray().Single();
            Assert.Equal("KEG-0001", beer.GetProperty("commodityMark").GetString());
            Assert.Equal(0.5m, beer.GetProperty("volume").GetDecimal());
        }

        [Fact]
        public async Task GoingToThePaymentScreenGivesTheFrontTheEReceiptPhoneSavedByTheApp()
        {
            var order = _plugin.NewOrder(3, "101");
            var payment = Payment(order.Id, (BankCard, 350m));
            payment.EReceiptDestinations = new Waiter.Shared.Domain.OrderPaymentAggregate.EReceipt { PhoneNumber = "+7 999 000-00-01" };
            await _plugin.Call("PUT", $"/api/op/orderpayproto/{order.Id}", payment, 204);

            var context = new Brarovo.Front.Api.Host.NavigatingToPaymentScreenContext();
            // Fires the host's notification directly; the plug-in's handler fills
            // context.ChequeAdditionalInfo from the saved draft.
            _plugin.Host.Notifications.NavigatingToPaymentScreen.Fire((Front(order.Id), _plugin.Host.PointsOfSale.First(), new Brarovo.Front.Api.Host.OperationService(_plugin.Host, order.Id), _plugin.Host.ViewManager, context));

            Assert.False(context.ChequeAdditionalInfo.SkipPaymentByPhone);
            // Spaces and dashes are stripped: "+7 999 000-00-01" becomes "+79990000001".
            Assert.Equal("+79990000001", context.ChequeAdditionalInfo.Phone);
        }

        [Fact]
        public async Task FiscalChequeBeforePaymentIsPrintedOnceThroughTheFiscalPluginAndPaymentWaitsForIt()
        {
            var order = _plugin.NewOrder(10, "101").Id; // the Terrace section fiscalizes before payment
            _plugin.Host.Login(ManagerPin); // the manager opens a session on the front (F_FISC_BP)
            _plugin.Host.Login(PluginFixture.WaiterPin);
            var users = Program.Services.GetRequiredService<WaiterServer.Infrastructure.Users.IUserRepository>();
            // The plug-in learns of the login from a host notification, so this waits up to 5 s
            // for its user repository to see the session.
            SpinWait.SpinUntil(() => users.Get(G("2001"))?.IsSessionOpen == true, TimeSpan.FromSeconds(5));
            // Paying an order of this section before its fiscal cheque answers 500 and leaves the
            // order New.
            Assert.Contains("before printing fiscal cheque", await _plugin.Call("POST", "/api/op/payorder/1111", Payment(order, (BankCard, 350m)), 500, ManagerPin));
            Assert.Equal(OrderStatus.New, Front(order).Status);

            await _plugin.Call("PUT", $"/api/op/orderpayproto/{order}", Payment(order, (BankCard, 350m)), 204); // the cheque's payments
            // By cashier (the default) a cashier's licence slot is needed, which the front refuses.
            Assert.Contains("Cashier not set yet", await _plugin.Call("PATCH", $"/api/v1/orders/{order}/fiscalCheque", expected: 500, pin: ManagerPin));
            // Printing by waiter avoids the cashier's licence slot that the front refuses.
            PrintFiscalChequeBy("ByWaiter");
            try
            {
                await _plugin.Call("PATCH", $"/api/v1/orders/{order}/fiscalCheque", expected: 204, pin: ManagerPin);
            }
            finally
            {
                // Done in finally so a failed print cannot leave the shared settings at ByWaiter
                // for later tests.
                PrintFiscalChequeBy("ByCashier");
            }
            Assert.True(Front(order).IsFiscalizedBeforePayment);
            // The number is read from the front, because the printed heading uses the front's
            // order number.
            Assert.Contains($"Fiscal cheque, order #{Front(order).Number}", _printed.ToString());

            await _plugin.Call("PATCH", $"/api/v1/orders/{order}/fiscalCheque", expected: 204, pin: ManagerPin); // nothing left to print
            // Call's default pin is the waiter's, who lacks the right and is refused with 403.
            await _plugin.Call("PATCH", $"/api/v1/orders/{order}/fiscalCheque", expected: 403); // the waiter lacks F_FISC_BP
            // With the cheque printed, the same payment that failed above now closes the order.
            await _plugin.Call("POST", "/api/op/payorder/1111", Payment(order, (BankCard, 350m)), 204, ManagerPin);
            Assert.Equal(OrderStatus.Closed, Front(order).Status);
        }

        [Fact]
        public async Task PayOrderClosesItWithACashChequeAndAPaymentTheFrontRefusesFails()
        {
            var order = _plugin.NewOrder(3, "101", "201").Id;
            var checkout = await _plugin.CallJson("GET", $"/api/op/orderpayproto/{order}/token");
            // 470 is 350 for product 101 plus 120 for product 201.
            Assert.Equal(470m, checkout.GetProperty("resultSum").GetDecimal());

            // 100 in cash against 470 is refused by the front; the 500 body carries its message
            // and the order stays New.
            var refused = await _plugin.Call("POST", "/api/op/payorder/3333", Payment(order, (Cash, 100m)), 500);
            Assert.Contains("Payment failed.", refused);
            Assert.Equal(OrderStatus.New, Front(order).Status);

            // 400 + 70 = 470 covers the order exactly, so it closes.
            await _plugin.Call("POST", "/api/op/payorder/3333", Payment(order, (Cash, 400m), (BankCard, 70m)), 204);
            Assert.Equal(OrderStatus.Closed, Front(order).Status);
            Assert.Contains("Bank card: 70.00", _printed.ToString());
        }

        [Fact]
        public async Task SplitByItemsAndByGuestsMakeLinkedOrdersThatTheV2CheckoutLists()
        {
            var order = _plugin.NewOrder(3, "101", "102", "103");
            var items = order.Items.Select(x => x.Id).ToList();

            // Moves the third item (product 103) into a new order linked to this one.
            await _plugin.Call("POST", $"/api/v1/orders/{order.Id}/payment/split-by-items", new MoveOrderItemsRequestDto { Items = { items[2] } });
            var linked = await _plugin.CallJson("GET", $"/api/v2/orders/{order.Id}/payment/checkout");
            // The parent comes first with 770 (101 + 102), then the child with 390 (103).
            Assert.Equal(new[] { 770m, 390m }, linked.EnumerateArray().Select(x => x.GetProperty("resultSum").GetDecimal()));

            var child = linked[1].GetProperty("orderId").GetGuid();
            var fromChild = await _plugin.CallJson("GET", $"/api/v2/orders/{child}/payment/checkout");
            Assert.Equal(child, fromChild.EnumerateArray().Single().GetProperty("orderId").GetGuid()); // a child's linked orders are the children
            // SendAsWaiter returns the status instead of asserting it, so the 404 for an unknown
            // order is compared here.
            Assert.Equal(NotFound, (await _plugin.SendAsWaiter("POST", $"/api/v1/orders/{Guid.NewGuid()}/payment/split-by-guests", PluginFixture.WaiterPin)).Status);
        }

        private const int NotFound = 404;

        [Fact]
        public async Task SbpPaymentUrlNeedsExactlyOneSbpPaymentItemAndComesFromTheSbpPlugin()
        {
            var sbp = G("6006");
            var order = _plugin.NewOrder(3, "101").Id;
            // No SBP item yet, so the exception's name appears in the 500 body.
            Assert.Contains("NoSbpPaymentItemsException", await _plugin.Call("GET", $"/api/v1/orders/{order}/payment/sbp-payment-url", expected: 500));

            // Two SBP items of 100 and 250 are refused even though they add up to the order's 350.
            await _plugin.Call("PUT", $"/api/op/orderpayproto/{order}", Payment(order, (sbp, 100m), (sbp, 250m)), 204);
            Assert.Contains("MoreThanOneSbpPaymentItemException", await _plugin.Call("GET", $"/api/v1/orders/{order}/payment/sbp-payment-url", expected: 500));

            await _plugin.Call("PUT", $"/api/op/orderpayproto/{order}", Payment(order, (sbp, 350m)), 204);
            // The SBP plug-in builds the URL from the front's order number and the sum with two
            // decimals.
            Assert.Equal($"http://127.0.0.1/sbp/pay?order={Front(order).Number}&sum=350.00", await _plugin.Call("GET", $"/api/v1/orders/{order}/payment/sbp-payment-url"));
            Assert.StartsWith("<svg", (await _plugin.CallJson("GET", $"/api/v1/orders/{order}/payment/sbp-logo")).GetString());
            // Unlike split-by-guests, an unknown order here answers 500, not 404.
            await _plugin.Call("GET", $"/api/v1/orders/{Guid.NewGuid()}/payment/sbp-payment-url", expected: 500); // an unknown order
        }

        [Fact]
        public void Card5PaymentProcessorIsTheFrontsPaymentSystemOnlyForTheWaiterApp()
        {
            // The processor registers exactly these two payment types, in this order.
            Assert.Equal(new[] { "Card5 bonus (Waiter)", "Card5 deposit (Waiter)" }, Card5PaymentProcessor.GetPaymentTypes().Select(x => x.Name));

            var order = _plugin.NewOrder(3, "101");
            // Opens the order on the host's screen so the host's Pay can be tried with the Card5
            // type.
            _plugin.Host.OpenOrder(order.Number);
            var refused = Assert.Throws<PaymentActionFailedException>(() => _plugin.Host.Pay(order.Number, "Card5 bonus (Waiter)"));
            Assert.Contains("only be used within Waiter app", refused.Message);
            // Returns the host to its main screen, so later tests in the shared fixture do not
            // start with this order open.
            _plugin.Host.ShowMainScreen();
        }
    }
}
