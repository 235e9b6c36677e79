/*
 * Runs once at host start to register two plugin buttons with the integration service and to write
 * diagnostic log entries about payment and order types. The handles returned by AddButton are kept
 * and disposed in StopAsync, so their lifetime ends when the host stops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using WaiterServer.Application.MenuService;
using WaiterServer.Application.UserLicensing;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.PluginButtons;

namespace WaiterServer.Infrastructure
{
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    internal class Startup : IHostedService
    {
        private readonly IServiceProvider _services;
        private readonly IOperationService _operationService;
        private readonly IPluginIntegrationService _integrationService;
        /// <summary>
        /// Holds every registration handle from StartAsync; StopAsync disposes them in the order
        /// they were added.
        /// </summary>
        private readonly List<IDisposable> _disposables = new List<IDisposable>();
        private readonly ILogger<Startup> _logger = LogHost.GetLogger<Startup>();

        public Startup(
            IServiceProvider services,
            IOperationService operationService,
            IPluginIntegrationService integrationService)
        {
            _services = services;
            _operationService = operationService;
            _integrationService = integrationService;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _disposables.Add(_integrationService.AddButton(UpdateMenuButton.Create(_services.GetRequiredService<IMenuProvider>())));
            // The QR button receives the configuration value current at startup, not the options
            // monitor itself.
            _disposables.Add(_integrationService.AddButton(
                QrButton.Create(
                    _services.GetRequiredService<ILicenseService>(),
                    _services.GetRequiredService<IOptionsMonitor<WaiterServerConfig>>().CurrentValue)));

            LogCard5WaiterPaymentTypes();
            LogOrderTypes();

            return Task.CompletedTask;

            void LogCard5WaiterPaymentTypes()
            {
                // Selects payment types whose payment system name equals the fixed string and
                // formats each one as its name and id. The same string is logged when none match.
                var card5WaiterPaymentTypes =
                    _operationService.GetPaymentTypes()
                        .Where(x => _operationService.GetPaymentSystemName(x) == "braratroCard5 (braratroWaiter)")
                        .Select(x => $"{x.Name} ({x.Id}).");

                if (card5WaiterPaymentTypes.Any())
                    _logger.LogInformation("Card5 (Waiter) payment types:\n{paymentTypes}", string.Join("\n", card5WaiterPaymentTypes));
                else
                    _logger.LogInformation("No '{paymentTypeName}' payment types found.", "braratroCard5 (braratroWaiter)");
            }

            void LogOrderTypes()
            {
                // Lists only courier-delivery order types, each as its name followed by an active
                // marker and a default-for-service-type marker. An empty result still logs the
                // header with no lines.
                var orderTypes = _operationService.GetOrderTypes()
                    .Where(type => type.OrderServiceType == OrderServiceTypes.DeliveryByCourier)
                    .Select(x => x.Name + " " + (x.IsActive ? "Active" : "'Not active'") + " " + (x.IsDefaultForServiceType
                        ? "'Default For ServiceType'"
                        : "'Not Default'"));

                _logger.LogInformation("OrderTypes:\n{orderTypes}", string.Join("\n", orderTypes));
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _disposables.ForEach(x => x.Dispose());
            return Task.CompletedTask;
        }
    }
}
