/*
 * Builds, starts and stops the plug-in's generic host and publishes its service provider through
 * static properties. Start runs the validation checks and registers the front's PluginContext
 * services, the attribute-marked classes, the MediatR handlers, the food pairings services and the
 * feature modules. It then builds the host, hands its services to LogHost, PluginOrder and
 * Services, registers the Card5 payment system with the front, and only then starts the hosted
 * services. Stop stops and disposes the host and clears LogHost.Services and Services.
 */
using System;
using FoodPairings.Services;
using FoodPairings.Services.Analytics;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Brarovo.Front.Api;
using WaiterServer.Application.FiscalCheque;
using WaiterServer.Application.Integrations.Card5;
using WaiterServer.Application.LoyaltySystems;
using WaiterServer.Application.Marking;
using WaiterServer.Application.OrderPayment.Extensions;
using WaiterServer.Application.PreviewFeatures;
using WaiterServer.Domain.Models;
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
            // These checks run before any host exists, so if one throws there is nothing to stop.
            StartupValidator.Validate();
            FeaturesChecker.WarnNotAllFeaturesAvailable();

            // The food pairings services are created on first resolve, reading the data storage
            // directory from IPluginIntegrationService; the analytics service also takes the
            // pairings singleton.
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
                    .AddMediatR(cfg => cfg.RegisterServicesFromAssembly(typeof(Program).Assembly))
                    .AddSingleton<IFoodPairingsService>(sp => new FoodPairingsService(sp.GetRequiredService<IPluginIntegrationService>().GetDataStorageDirectoryPath()))
                    .AddSingleton<IFoodPairingsAnalyticsService>(sp => new FoodPairingsAnalyticsService(sp.GetRequiredService<IPluginIntegrationService>().GetDataStorageDirectoryPath(), sp.GetRequiredService<IFoodPairingsService>()))
                    .AddLoyalty()
                    .AddPaymentHandler()
                    .AddPreviewFeatures()
                    .AddFiscalCheque()
                    .AddMarkingProvider()
                    .AddControllers()
                    .AddHostedServices())
                .Build();

            // Set before StartAsync, so hosted services and the code they call can already read
            // these static providers.
            LogHost.Services = host.Services;
            PluginOrder.Services = host.Services;
            Services = host.Services;

            // The Card5 payment system; the host disposes the singleton, which ends the registration.
            var card5 = host.Services.GetRequiredService<Card5PaymentProcessor>();
            // Registered before the hosted services start, so a start failure below still ends it
            // when Stop disposes the host.
            card5.RegistrationDisposable = PluginContext.Operations.RegisterPaymentSystem(card5);

            // A failed start is stopped and disposed here before the exception reaches the caller.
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
            // The using disposes the host even when StopAsync throws; that exception then skips
            // the clearing below.
            using (host)
                host.StopAsync().GetAwaiter().GetResult();
            LogHost.Services = null;
            // From here on Services throws and SafeServices returns null.
            Services = null;
        }
    }
}
