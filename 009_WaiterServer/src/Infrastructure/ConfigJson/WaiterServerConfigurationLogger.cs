/*
 * Writes a single Information log entry each time a ConfigurationReloadedNotification is published
 * through MediatR. The entry frames host facts and the configuration between two lines of 70
 * equals signs. Host facts cover the plugin, front and OS versions, the ServicePointManager
 * security protocol setting, the restaurant, terminal group and terminal, and the IPv4 addresses
 * usable for the QR code.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.ConfigJson
{
    public class WaiterServerConfigurationLogger : INotificationHandler<ConfigurationReloadedNotification>
    {
        private readonly ILogger<WaiterServerConfigurationLogger> _logger = LogHost.GetLogger<WaiterServerConfigurationLogger>();

        public Task Handle(ConfigurationReloadedNotification notification, CancellationToken cancellationToken)
        {
            // Logging finishes synchronously, so a completed task is returned.
            LogConfiguration(notification.Configuration);
            return Task.CompletedTask;
        }

        private void LogConfiguration(WaiterServerConfig configuration)
        {
            var builder = new StringBuilder();
            builder
                .AppendLine("WaiterServer configuration")
                .AppendLine(new string('=', 70))
                .AppendLine($"Plugin version: {PluginInfo.Version}")
                .AppendLine($"Front version: {PluginInfo.FrontVersion}")
                .AppendLine($"Os version: {Environment.OSVersion}")
                .AppendLine($"Security protocol: {ServicePointManager.SecurityProtocol}")
                .AppendLine($"Restaurant Name: {PluginContext.Operations.GetHostRestaurant().CompanyName}")
                .AppendLine($"TerminalsGroup Id: {PluginContext.Operations.GetHostTerminalsGroup().Id}")
                .AppendLine($"TerminalsGroup Name: {PluginContext.Operations.GetHostTerminalsGroup().Name}")
                .AppendLine($"Terminal Id: {PluginContext.Operations.GetHostTerminal().Id}")
                .AppendLine($"Terminal Name: {PluginContext.Operations.GetHostTerminal().Name}")
                .AppendLine($"IPv4 adresses: {string.Join(", ", TerminalIPAddress.GetSupportedIPsForQr(NetworkInterface.GetAllNetworkInterfaces()))}");
            // The configuration adds its own properties after the host facts, ordered and named by
            // their NameInLog attributes, before the closing line.
            configuration.AppendConfiguration(builder);
            builder.AppendLine(new string('=', 70));
            
            _logger.LogInformation(builder.ToString());
        }
    }
}
