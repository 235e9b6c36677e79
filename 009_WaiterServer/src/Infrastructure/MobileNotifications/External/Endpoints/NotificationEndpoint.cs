/*
 * Base for the mobile notification endpoints. It builds the full URL from a configured host and
 * the notification name, and adds an Authorization header to every request.
 */
using System.Net.Http;
using Arbus.Network;
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using WaiterServer.Infrastructure.ConfigJson;

namespace WaiterServer.Infrastructure.MobileNotifications.External.Endpoints
{
    /// <summary>
    /// Базовый POST endpoint для нотификаций
    /// </summary>
    public abstract class NotificationEndpoint: ApiEndpoint
    {
        /// <summary>
        /// The URL is fixed when the endpoint is built, so a later change to the host setting only
        /// affects endpoints created after it. For example, notification x gives
        /// {host}/api/v1/notifications/mobile/x.
        /// </summary>
        protected NotificationEndpoint(HttpMethod method, string notification)
            : base(method, $"{GetHost()}/api/v1/notifications/mobile/{notification}")
        {
        }

        protected override void AddRequestHeaders(HttpRequestHeaders headers)
        {
            base.AddRequestHeaders(headers);

            // This is added after the base headers, and TryAddWithoutValidation skips the header's
            // format check.
            headers.TryAddWithoutValidation("Authorization", "<AUTHORIZATION_TOKEN>");
        }

        private static string GetHost()
        {
            // Program.Services must be set, with the config registered, before any endpoint is
            // built; GetRequiredService throws otherwise.
            var config = Program.Services.GetRequiredService<IOptionsMonitor<WaiterServerConfig>>().CurrentValue;
            return PluginInfo.IsTalrodex ? config.TalrodexMobileNotificationsHost : config.MobileNotificationsHost;
        }
    }
}
