/*
 * Carries a freshly bound WaiterServerConfig to every MediatR handler of this notification when
 * configuration is published.
 */
using MediatR;

namespace WaiterServer.Infrastructure.ConfigJson {
    public class ConfigurationReloadedNotification : INotification {
        public ConfigurationReloadedNotification(WaiterServerConfig config) {
            Configuration = config;
        }

        public WaiterServerConfig Configuration { get; }
    }
}
