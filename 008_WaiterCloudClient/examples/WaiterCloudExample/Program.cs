/*
 * Builds an order on an in-memory front, then sends that order, an upsale and a food pairings
 * configuration to the waiter cloud. It uses WaiterCloudService over a native HTTP client and logs
 * to the console.
 */
using Arbus.Network;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Host;
using Microsoft.Extensions.Logging;
using WaiterCloudClient.Models;
using WaiterCloudClient.Network.HttpContexts;
using WaiterCloudClient.Services;

namespace WaiterCloudExample
{
    /// <summary>
    /// Sends an order of the in-memory front, an upsale and the food pairings configuration to the
    /// waiter cloud named by the appSetting WaiterCloudUrl (start stubs/WaiterCloud first).
    /// </summary>
    public static class Program
    {
        public static async Task Main()
        {
            var front = InMemoryHost.Install();
            front.Login("2222");
            front.OpenCafeSession();
            // The log-in and the opened cafe session come before the order is created. Product
            // "101" is added with 2 to the order found by the new order's Number, and the returned
            // order is the one sent.
            var order = front.AddProduct(front.CreateOrder(1).Number, "101", 2);

            // Main awaits Send inside this using scope, so the logger factory stays alive until
            // every request has finished.
            using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
            await Send(loggerFactory.CreateLogger<WaiterCloudService>(), order);
        }

        private static async Task Send(ILogger<WaiterCloudService> logger, Brarovo.Front.Api.Data.Orders.IOrder order)
        {
            var operations = PluginContext.Operations;
            var restaurant = operations.GetHostRestaurant();
            var group = operations.GetHostTerminalsGroup();
            var terminal = operations.GetHostTerminal();
            IWaiterCloudService service = new WaiterCloudService(new WaiterCloudHttpClientContext(new NativeHttpClient()), logger);

            await service.SendOrder(new OrderDto(group.Id, restaurant.Name, restaurant.Name, order, restaurant, terminal, group));

            // The same soup and bread products serve as the upsale's trigger and suggestion and as
            // the single food pairing. They get new random ids on each run.
            var soup = new ProductDto(Guid.NewGuid(), "Soup");
            var bread = new ProductDto(Guid.NewGuid(), "Bread");
            await service.SendUpsale(new UpsaleDto(terminal.Id, order.Id, soup, bread));
            await service.SendFoodPairingsConfiguration(new FoodPairingsConfigurationDto(terminal.Id, terminal.Name, group.Id,
                restaurant.Name, [new FoodPairingDto(Guid.NewGuid(), [soup], [bread])]));
        }
    }
}
