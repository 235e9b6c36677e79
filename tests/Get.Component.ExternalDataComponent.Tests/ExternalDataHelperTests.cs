/*
 * Tests the external-data helper extensions on orders against one in-memory front shared by all
 * tests. An order held on the edit screen is written at once. An order held on the payment screen
 * waits until the front lets it go. A stored value that is not JSON makes the helper throw its own
 * exception.
 */
using System;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Host;
using Get.Component.ExternalDataComponent;
using Xunit;

namespace Get.Component.ExternalDataComponent.Tests
{
    // One front for all tests: the helper subscribes to ScreenChanged once per process.
    public class ExternalDataHelperTests
    {
        /// <summary>
        /// Static initializers run in textual order, so the front is installed and logged in before
        /// the PIN is authenticated.
        /// </summary>
        private static readonly InMemoryHost Front = StartFront();
        private static readonly ICredentials Credentials = PluginContext.Operations.AuthenticateByPin("2222");

        private class Card
        {
            public string Number { get; set; }
        }

        private static InMemoryHost StartFront()
        {
            var front = InMemoryHost.Install();
            front.Login("2222");
            front.OpenCafeSession();
            return front;
        }

        /// <summary>
        /// Each test gets a fresh order on table 1 with one product 101.
        /// </summary>
        private static IOrder NewOrder() => Front.AddProduct(Front.CreateOrder(1).Number, "101", 1);

        [Fact]
        public async Task OrderOnEditScreen_IsEditedInTheCurrentOrderContext()
        {
            var order = NewOrder();
            Front.OpenOrder(order.Number);
            try
            {
                // A plain edit is refused while the cashier holds the order; the helper's is not.
                Assert.Throws<EntityAlreadyInUseException>(() => PluginContext.Operations.AddOrderExternalData("k", "1", false, order.GetUpdatedOrder(), Credentials));

                await order.ExternalDataTryAdd(Credentials, "card", new Card { Number = "C-1" });
                order = order.GetUpdatedOrder();
                Assert.True(order.ExternalDataTryGetByKey<Card>("card", out var card));
                Assert.Equal("C-1", card.Number);

                // This path edits the snapshot it is given, so it is given the current one.
                await order.ExternalDataTryDelete(Credentials, "card");
                Assert.False(order.GetUpdatedOrder().ExternalDataContains("card"));
            }
            finally
            {
                // Returning to the main screen releases the order before the next test runs.
                Front.ShowMainScreen();
            }
        }

        [Fact]
        public async Task OrderNotOnEditScreen_IsRetriedUntilTheFrontReleasesIt()
        {
            var order = NewOrder();
            // On the payment screen the front holds the order, but it is not the edited order.
            Front.GoToPaymentScreen(order.Number);
            // The task is started but not awaited, so the test can see that it stays pending while
            // the payment screen holds the order.
            var adding = order.ExternalDataTryAdd(Credentials, "card", new Card { Number = "C-2" });
            await Task.Delay(300);
            Assert.False(adding.IsCompleted);

            // Leaving the payment screen releases the order, and the pending add then completes.
            Front.ShowMainScreen();
            await adding;
            Assert.True(order.GetUpdatedOrder().ExternalDataTryGetByKey<Card>("card", out var card));
            Assert.Equal("C-2", card.Number);

            await order.ExternalDataTryDelete(Credentials, "card");
            Assert.False(order.GetUpdatedOrder().ExternalDataTryGetByKey<Card>("card", out _));
        }

        [Fact]
        public void StoredValueThatIsNotJson_ThrowsTheHelpersException()
        {
            var order = NewOrder();
            // The raw string is stored through the front API, not the helper, so the read has to
            // parse text that is not JSON.
            PluginContext.Operations.AddOrderExternalData("card", "{not json", false, order, Credentials);

            Assert.Throws<ExternalDataComponentException>(() => order.GetUpdatedOrder().ExternalDataTryGetByKey<Card>("card", out _));
        }
    }
}
