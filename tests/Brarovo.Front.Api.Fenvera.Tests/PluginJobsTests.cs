/*
 * Each test shares one PluginFixture: one in-memory front, one Fenvera server on port 8911, one
 * binding store client and one output writer. Bind opens a loyalty operation on the server through
 * RestApi and records the returned guest in the binding store. A test then drives the front (pay,
 * add a product, print a bill, fire a notification). It checks the server balance, the binding,
 * the dated store file or the printed text. Because the output writer is shared, printing tests
 * only search the text written after the length they noted.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Fenvera.Core.Api;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Brarovo.Front.Api.Fenvera.Models;
using Brarovo.Front.Api.Host;
using Order = Brarovo.Front.Api.Host.Order;
using User = Brarovo.Front.Api.Fenvera.Core.Models.User;
using Newtonsoft.Json;
using Xunit;

namespace Brarovo.Front.Api.Fenvera.Tests
{
    public class PluginJobsTests : IClassFixture<PluginFixture>
    {
        private readonly PluginFixture _f;

        public PluginJobsTests(PluginFixture fixture) => _f = fixture;

        /// <summary>Opens a loyalty operation for the order on the server and binds the guest to it, as CollectData does.</summary>
        private User Bind(Guid orderId, string userId, decimal sum)
        {
            using (var api = new RestApi("local-key", "http://127.0.0.1:8911/", null))
            {
                // The server's answer supplies the user that is stored both as the order's
                // binding, together with the sum, and as its user info.
                var card = JsonConvert.DeserializeObject<CardResponse>(api.SendData(new
                {
                    user_id = userId, summ = sum, summ_with_discount = sum, gift_certificate_summ = sum
                }).Content);
                _f.Bindings.AddBinding(orderId, card.User, sum);
                _f.Bindings.SaveUserInfo(orderId, card.User);
                return card.User;
            }
        }

        [Fact]
        public void PluginStartsWithBindingServerQrFormAndNotification()
        {
            Assert.Contains("Fenvera Plugin успешно запущен", _f.Output.ToString());
            Assert.Equal("http://127.0.0.1:8911/join", QrLink.Instance.Link);
            Assert.True(QrLink.Instance.PrintWhenNoLoyalty);
            Assert.False(_f.Bindings.OrderIsChecked(Guid.NewGuid()));
            Assert.Contains(_f.Host.GetButtons(), b => b.Caption == "Fenvera" && b.OnOrderEditScreen);
            Assert.Contains(_f.Host.GetButtons(), b => b.Caption == "Регистрация карты");
        }

        [Fact]
        public void ClosedOrderIsSubmittedAndStoredThenReturnedWhenDeleted()
        {
            var order = _f.NewOrder(("102", 2));
            Bind(order.Id, "1001", 840);
            // The balance is read after binding but before payment, so the assertion counts only
            // what this order accrues.
            var before = _f.Server.Balance("1001");

            _f.Host.Pay(order.Number, "Cash");

            // 42 is 5% of the 840 bound for two units of product 102.
            Assert.Equal(before + 42, _f.Server.Balance("1001"));
            Assert.True(_f.Bindings.GetBinding(order.Id).IsSubmitted);
            Assert.Contains(order.Id.ToString(), File.ReadAllText(_f.StoreFile()));

            // The front deletes the closed order (storno): the cashback goes back.
            _f.Host.Notifications.OrderChanged.Fire(new EntityChangedEventArgs<IOrder>(EntityEventType.Removed,
                new Order { Id = order.Id, Status = OrderStatus.Deleted }));

            // The removal notification with status Deleted must bring the balance back to its
            // pre-payment value and take the order id out of the store file.
            Assert.Equal(before, _f.Server.Balance("1001"));
            Assert.DoesNotContain(order.Id.ToString(), File.ReadAllText(_f.StoreFile()));
        }

        [Fact]
        public void SumChangeAfterLoyaltyPaymentMarksBinding()
        {
            var order = _f.NewOrder(("101", 1));
            Bind(order.Id, "1001", 350);
            var binding = _f.Bindings.GetBinding(order.Id);
            // PaymentAdded is saved before the product is added.
            binding.PaymentAdded = true;
            _f.Bindings.SaveBinding(order.Id, binding);

            _f.Host.AddProduct(order.Number, "201", 1);

            binding = _f.Bindings.GetBinding(order.Id);
            // Adding one product 201 takes the sum from 350 to 470, and the binding is flagged as
            // changed.
            Assert.True(binding.IsChange);
            Assert.Equal(470, binding.Sum);
        }

        [Fact]
        public void BillGetsPrecheckTextAndQr()
        {
            var order = _f.NewOrder(("103", 1));
            Bind(order.Id, "1002", 390);
            // The earlier length of the shared writer marks where this bill's text begins.
            var printed = _f.Output.GetStringBuilder().Length;

            _f.Host.PrintBill(order.Number);

            var bill = _f.Output.ToString().Substring(printed);
            // The QR code leads to the bound guest's own card, 1002, and 19.5 is 5% of the 390
            // bound sum.
            Assert.Contains("[QR code: http://127.0.0.1:8911/card/1002]", bill);
            Assert.Contains("Будет начислено: 19.5", bill);
        }

        [Fact]
        public void CashChequeOfOrderWithoutGuestGetsQr()
        {
            var order = _f.NewOrder(("201", 1));
            var printed = _f.Output.GetStringBuilder().Length;

            _f.Host.Pay(order.Number, "Cash");

            // With no guest bound to this order, the printed QR code is the join link that the
            // fixture waited for at start-up.
            Assert.Contains("[QR code: http://127.0.0.1:8911/join]", _f.Output.ToString().Substring(printed));
        }

        /// <summary>The payment system's steps between its windows: search, write-off, and the return of the operation.</summary>
        [Fact]
        public void PaymentStepsOutsideWindowsReachTheServer()
        {
            using (var api = new RestApi("local-key", "http://127.0.0.1:8911/", null))
            {
                var found = JsonConvert.DeserializeObject<SearchResponse>(api.SearchUser(new SearchDto { Phone = "79001112233", Barcode = "" }).Content);
                Assert.Equal("1001", found.Users.Single().UserId);

                var order = _f.NewOrder(("102", 1));
                var user = Bind(order.Id, "1001", 420);
                var before = _f.Server.Balance("1001");
                var writeOff = api.WriteOff(new WriteOffRequest { User = user, BonusWriteOff = 100 });
                Assert.Equal(HttpStatusCode.OK, writeOff.StatusCode);
                // The write-off of 100 goes straight to the server and lowers the balance by that
                // amount.
                Assert.Equal(before - 100, _f.Server.Balance("1001"));

                // The host's processors live in a private field, so reflection reads them to call
                // the one registered as Fenvera directly.
                var processors = (IDictionary<string, IPaymentProcessor>)typeof(InMemoryHost)
                    .GetField("PaymentProcessors", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_f.Host);
                // The payment context carries serialized order custom data whose card response
                // holds the bound user.
                var context = new PaymentDataContext(OrderCustomData.Serialize(new OrderCustomData { CardResponse = new CardResponse { User = user } }));
                processors["Fenvera"].ReturnPayment(420, order.Id, Guid.Empty, Guid.NewGuid(), null, null, null, null, context);

                // Returning the 420 payment restores the balance held before the write-off of 100.
                Assert.Equal(before, _f.Server.Balance("1001"));
            }
        }

        [Fact]
        public void SplitByCashRegistersCopiesBinding()
        {
            var order = _f.NewOrder(("101", 1));
            var user = Bind(order.Id, "1001", 350);
            var part = _f.NewOrder(("202", 1));

            _f.Host.Notifications.OrderSplittedByCashRegisters.Fire(
                (_f.Host.Operations.GetOrderById(order.Id), new[] { part.Id }, null));

            var copied = _f.Bindings.GetBinding(part.Id);
            Assert.Equal(user.UserId, copied.User.UserId);
            // The copy keeps the guest but takes the part order's own sum, 280 for one product
            // 202, not the 350 of the source binding.
            Assert.Equal(280, copied.Sum);
        }
    }
}
