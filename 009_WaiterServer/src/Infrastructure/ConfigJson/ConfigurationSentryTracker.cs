/*
 * Handles each configuration notification by copying the bound config into the global Sentry
 * scope, so later events carry it as a "Configuration" context plus a set of searchable tags. Tags
 * are strings: the default-dish tag is reduced to enabled or disabled, and the rest are the
 * ToString text of the matching settings. The handler does no asynchronous work and completes at
 * once.
 */
using System.Threading;
using System.Threading.Tasks;

using MediatR;

using Sentry;

namespace WaiterServer.Infrastructure.ConfigJson {
    public class ConfigurationSentryTracker : INotificationHandler<ConfigurationReloadedNotification> {
        public Task Handle(ConfigurationReloadedNotification notification, CancellationToken cancellationToken) {
            var config = notification.Configuration;
            SentrySdk.ConfigureScope(x => {
                x.Contexts["Configuration"] = config;
                x.SetTag("configuration.default_dish", string.IsNullOrEmpty(config.DefaultDishArticul) ? "disabled" : "enabled");
                x.SetTag("configuration.checkin_type", config.CheckinReaderType.ToString());
                x.SetTag("configuration.card_on_entry", config.CardOnEntryEnabled.ToString());
                x.SetTag("configuration.request_guests_count", config.RequestEstimatedNumberOfGuests.ToString());
                x.SetTag("configuration.card5_loyalty_enabled", config.Loyalty.CardLoyalty.Enabled.ToString());
                x.SetTag("configuration.external_loyalty_enabled", config.Loyalty.ExternalLoyalty.Enabled.ToString());
                x.SetTag("configuration.loyalty_plant_enabled", config.Loyalty.LoyaltyPlant.Enabled.ToString());
            });

            return Task.CompletedTask;
        }
    }
}
