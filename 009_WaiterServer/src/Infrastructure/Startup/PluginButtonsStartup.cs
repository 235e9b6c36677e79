using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Brarovo.Front.Api;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.Licensing.UserLicensing;
using WaiterServer.Application.MenuService;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.PluginButtons;

namespace WaiterServer.Infrastructure.Startup
{
    public partial class PluginButtonsStartup : IHostedService
    {
        private IServiceProvider services;
        private readonly CompositeDisposable _buttons;

        public PluginButtonsStartup(IServiceProvider services, IOperationService operationService)
        {
            this.services = services;
            this.operationService = operationService;
            _buttons = new CompositeDisposable();
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _buttons.Add(operationService.AddButtonToPluginsMenu(new UpdateMenuButton(services.GetRequiredService<IMenuProvider>())));
#if WITH_WPF
            _buttons.Add(operationService.AddButtonToPluginsMenu(new QrButton(services.GetRequiredService<IUserLicenseService>(),
                services.GetRequiredService<IOptionsMonitor<WaiterServerConfig>>().CurrentValue,
                operationService)));
#endif
            
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _buttons.Dispose();
            return Task.CompletedTask;
        }
    }
}
