/*
 * Host builder extensions that route all logging to FrontLoggerProvider and load app configuration
 * through WaiterServerConfig.SetupConfig.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.PluginStart;

public static class HostBuilderExtensions
{
    public static IHostBuilder ConfigurePluginLogging(this IHostBuilder hostBuilder) =>
        hostBuilder.ConfigureLogging(builder =>
        {
            // Removing the default providers first means log output goes only to the front logger
            // provider.
            builder.ClearProviders();
            builder.AddProvider(new FrontLoggerProvider());
        });

    public static IHostBuilder ConfigurePluginConfiguration(this IHostBuilder hostBuilder) =>
        hostBuilder.ConfigureAppConfiguration(WaiterServerConfig.SetupConfig);
}
