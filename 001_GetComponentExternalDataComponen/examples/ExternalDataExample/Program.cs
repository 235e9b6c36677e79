using System;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Host;
using Get.Component.ExternalDataComponent;

namespace ExternalDataExample
{
    /// <summary>
    /// Writes, reads, checks and deletes JSON external data on orders through ExternalDataHelper, the way a
    /// plug-in would, against the in-memory front: once for an order that is not open (the retry path) and
    /// once for the order open on the order edit screen (the ScreenChanged path).
    /// </summary>
    public static class Program
    {
        public class LoyaltyCard
        {
            public string Number { get; set; }
            public int Points { get; set; }
        }

        public static async Task<int> Main()
        {
            var front = InMemoryHost.Install();
            front.Login("2222");
            front.OpenCafeSession();
            var credentials = PluginContext.Operations.AuthenticateByPin("2222");

            var closedOrder = front.AddProduct(front.CreateOrder(1).Number, "101", 2);
            await Run("order not open (retry path)", closedOrder, credentials);

            var openOrder = front.AddProduct(front.CreateOrder(2).Number, "202", 1);
            front.OpenOrder(openOrder.Number);
            await Run("order open on the edit screen (ScreenChanged path)", openOrder, credentials);
            front.ShowMainScreen();
            return 0;
        }

        private static async Task Run(string title, IOrder order, Brarovo.Front.Api.Data.Security.ICredentials credentials)
        {
            Console.WriteLine($"== {title}: order #{order.Number}");
            await order.ExternalDataTryAdd(credentials, "loyaltyCard", new LoyaltyCard { Number = "CARD-0042", Points = 150 });
            order = order.GetUpdatedOrder();
            order.ExternalDataTryGetByKey<LoyaltyCard>("loyaltyCard", out var card);
            Console.WriteLine($"contains: {order.ExternalDataContains("loyaltyCard")}, read: {card.Number} with {card.Points} points");

            await order.ExternalDataTryDelete(credentials, "loyaltyCard");
            order = order.GetUpdatedOrder();
            Console.WriteLine($"after delete contains: {order.ExternalDataContains("loyaltyCard")}");
        }
    }
}
