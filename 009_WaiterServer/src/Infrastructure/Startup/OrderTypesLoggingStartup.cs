/*
 * Writes a single startup log entry that lists the front's courier-delivery order types with their
 * active and default flags. Stopping does nothing.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Organization;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.Startup
{
    public partial class OrderTypesLoggingStartup : IHostedService
    {
        private readonly ILogger<OrderTypesLoggingStartup> _logger = LogHost.GetLogger<OrderTypesLoggingStartup>();

        public OrderTypesLoggingStartup(IOperationService operationService)
        {
            this.operationService = operationService;
        }

        /// <summary>
        /// Only types with DeliveryByCourier service type are kept, each formatted like "Courier
        /// Active 'Not Default'". The lazy query runs inside string.Join. With no matching types,
        /// the entry holds just the OrderTypes: header.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            var waiterOrderTypes = operationService.GetOrderTypes()
                .Where(type => type.OrderServiceType == OrderServiceTypes.DeliveryByCourier)
                .Select(x => $"{x.Name} {(x.IsActive ? "Active" : "'Not active'")} {(x.IsDefaultForServiceType ? "'Default For ServiceType'" : "'Not Default'")}");
            
            _logger.LogInformation("OrderTypes:\n{orderTypes}", string.Join("\n", waiterOrderTypes));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
