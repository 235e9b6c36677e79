/*
 * Loads the current orders from the front operations service into the order repository when the
 * host starts. It does this on a thread-pool task so the caller isn't blocked. An order that fails
 * to load is logged and reported, and loading carries on with the rest.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.Infrastructure.Startup
{
    public partial class OrderRepositoryStartup : IHostedService
    {
        private readonly ILogger<OrderRepositoryStartup> _logger = LogHost.GetLogger<OrderRepositoryStartup>();
        private IOrderRepository orderRepository;

        public OrderRepositoryStartup(IOrderRepository orderRepository, IOperationService operations)
        {
            this.orderRepository = orderRepository;
            this.operations = operations;
        }

        /// <summary>
        /// Task.Run unwraps the Task returned by the lambda, so the returned task finishes once
        /// every order has been handled; if the token is already cancelled, the work never starts
        /// and the task is cancelled.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken) => Task.Run(() =>
        {
            var orders = operations.GetOrders(false, false);
            foreach (var order in orders)
                AddToRepository(order);

            _logger.LogInformation("Orders initialized.");

            return Task.CompletedTask;
        }, cancellationToken);

        /// <summary>
        /// Catches any exception from Add, logs it as critical with the order number and id, and
        /// shows it through AddErrorMessage under the plugin name; the loop then moves on to the
        /// next order.
        /// </summary>
        private void AddToRepository(IOrder order)
        {
            try
            {
                orderRepository.Add(order);
            }
            catch (Exception e)
            {
                var message = $"Failed to initialize order {order.Number} {order.Id}";
                _logger.LogCritical(e, message);
                operations.AddErrorMessage(message, PluginInfo.PluginName);
            }
        }
        
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
