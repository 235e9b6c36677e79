using System;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Brarovo.Front.Api;
using WaiterServer.Application.FiscalCheque;
using WaiterServer.Application.Licensing.UserLicensing;
using WaiterServer.Application.UserLicensing;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.PluginStart;

namespace WaiterServer
{
    /// <summary>
    /// The plug-in's Microsoft.Extensions.Hosting host: built and started by <see cref="WaiterServerPlugin"/>.
    /// </summary>
    public static class Program
    {
        private static IServiceProvider _services;

        /// <summary>The started host's services; throws while the host is not built.</summary>
        public static IServiceProvider Services
        {
            get => _services ?? throw new InvalidOperationException("WaiterServer host is not built");
            private set => _services = value;
        }

        /// <summary>The started host's services, or null while the host is not built.</summary>
        public static IServiceProvider SafeServices => _services;

        public static IHost Start()
        {
            StartupValidator.Validate();
            FeaturesChecker.WarnNotAllFeaturesAvailable();

            var host = new HostBuilder()
                .ConfigurePluginConfiguration()
                .ConfigurePluginLogging()
                .ConfigureServices((context, services) => services
                    .AddSingleton(PluginContext.Operations)
                    .AddSingleton(PluginContext.Notifications)
                    .AddSingleton(PluginContext.Integration)
                    .AddSingleton(PluginContext.Licensing)
                    .AddOptions(context)
                    .EnableConcurrentHostedServices()
                    .AddAll<SingletonAttribute>()
                    .AddAll<TransientAttribute>()
                    .AddSingleton<IUserLicenseService>(sp => sp.GetRequiredService<ILicenseService>())
                    .AddMediatR(cfg => cfg.RegisterServicesFromAssembly(typeof(Program).Assembly))
                    // Not in the build yet: AddLoyalty() (issue 10), AddPaymentHandler() (issue 9),
                    // AddPreviewFeatures() (issue 9), AddMarkingProvider() (issue 8).
                    .AddFiscalCheque()
                    .AddControllers()
                    .AddHostedServices())
                .Build();

            LogHost.Services = host.Services;
            // PluginOrder.Services = host.Services; (issue 8: Domain/Models/PluginOrder is not in the build yet)
            Services = host.Services;

            // Issue 9: register the Card5PaymentProcessor with the front (not in the build yet):
            // card5.RegistrationDisposable = PluginContext.Operations.RegisterPaymentSystem(card5);

            try
            {
                host.StartAsync().GetAwaiter().GetResult();
            }
            catch
            {
                Stop(host);
                throw;
            }
            return host;
        }

        public static void Stop(IHost host)
        {
            using (host)
                host.StopAsync().GetAwaiter().GetResult();
            LogHost.Services = null;
            Services = null;
        }
    }
}
