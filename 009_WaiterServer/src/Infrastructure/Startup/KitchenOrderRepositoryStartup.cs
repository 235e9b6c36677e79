/*
 * Fills the kitchen order repository from the front operations service when the host starts. All
 * the work happens inside StartAsync before it returns, so host startup waits for it. Stopping
 * does nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using WaiterServer.Infrastructure.KitchenOrders;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.Startup
{
    public partial class KitchenOrderRepositoryStartup : IHostedService
    {
        private readonly ILogger<KitchenOrderRepositoryStartup> _logger = LogHost.GetLogger<KitchenOrderRepositoryStartup>();
        private IKitchenOrderRepository repository;

        public KitchenOrderRepositoryStartup(IKitchenOrderRepository repository, IOperationService operations)
        {
            this.repository = repository;
            this.operations = operations;
        }

        /// <summary>
        /// AddOrUpdate is used, so a kitchen order already in the repository is overwritten rather
        /// than rejected.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            var kitchenOrders = operations.GetKitchenOrders();
            foreach (var kitchenOrder in kitchenOrders)
                repository.AddOrUpdate(kitchenOrder);

            _logger.LogInformation("Kitchen orders initialized");
            
            return Task.CompletedTask;
        }
        
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
