using Arbus.Network;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Host;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using WaiterCloud;
using WaiterCloudClient.Models;
using WaiterCloudClient.Network.HttpContexts;
using WaiterCloudClient.Services;
using Xunit;

namespace WaiterCloudClient.Tests
{
    public class WaiterCloudServiceTests
    {
        private static readonly ProductDto Soup = new(Guid.NewGuid(), "Soup");
        private static readonly ProductDto Bread = new(Guid.NewGuid(), "Bread");

        /// <summary>
        /// Uses a real HTTP client, so sends go over the network to whatever listens at the
        /// configured address. Without a logger, failures go to the null logger and leave no trace.
        /// </summary>
        private static IWaiterCloudService CreateService(ILogger<WaiterCloudService> log = null) =>
            new WaiterCloudService(new WaiterCloudHttpClientContext(new NativeHttpClient()), log ?? NullLogger<WaiterCloudService>.Instance);

        /// <summary>The failures the service logs: it swallows a send that fails.</summary>
        private sealed class FailureLog : ILogger<WaiterCloudService>
        {
            public List<Exception> Failures { get; } = new();
            public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                // Only Error and above are recorded, and the exception is kept even if it is null.
                if (logLevel >= LogLevel.Error) Failures.Add(exception);
            }
        }

        [Fact]
        public async Task OrderUpsaleAndFoodPairingsReachTheCloud()
        {
            // Builds the front state the order DTO needs: a logged-in user, an open cafe session,
            // and order 1 holding two of product "101".
            var front = InMemoryHost.Install();
            front.Login("2222");
            front.OpenCafeSession();
            var order = front.AddProduct(front.CreateOrder(1).Number, "101", 2);
            var operations = PluginContext.Operations;
            var group = operations.GetHostTerminalsGroup();
            var terminal = operations.GetHostTerminal();
            using var cloud = new WaiterCloudServer("http://127.0.0.1:8121/");
            var log = new FailureLog();
            var service = CreateService(log);

            await service.SendOrder(new OrderDto(group.Id, "Company", "Restaurant", order, operations.GetHostRestaurant(), terminal, group));
            await service.SendUpsale(new UpsaleDto(terminal.Id, order.Id, Soup, Bread));
            await service.SendFoodPairingsConfiguration(new FoodPairingsConfigurationDto(terminal.Id, terminal.Name, group.Id, "Company",
                [new FoodPairingDto(Guid.NewGuid(), [Soup], [Bread])]));

            // Checked first, because a failed send would otherwise surface only as a missing entry
            // in Received.
            Assert.Empty(log.Failures);
            // The order body uses PascalCase names ("Order", "Id"), while the upsale and
            // food-pairing bodies below use camelCase.
            Assert.Equal(order.Id, JObject.Parse(Assert.Single(cloud.Received["orders"]))["Order"]["Id"].ToObject<Guid>());
            Assert.Equal("Bread", JObject.Parse(Assert.Single(cloud.Received["upsales"]))["suggestedProduct"]["name"].ToString());
            Assert.Equal("Soup", JObject.Parse(Assert.Single(cloud.Received["food-pairings/configuration"]))["foodPairings"][0]["triggerProducts"][0]["name"].ToString());
        }

        [Fact]
        public async Task ASendThatFailsIsSwallowed()
        {
            await CreateService().SendUpsale(new UpsaleDto(Guid.NewGuid(), Guid.NewGuid(), Soup, Bread));
        }
    }
}
