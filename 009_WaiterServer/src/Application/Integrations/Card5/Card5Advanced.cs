/*
 * Looks up a guest on the advanced loyalty server by a scanned value. The URL and authorization
 * header are read fresh from the options monitor on every call, so configuration changes apply
 * without a restart. ConfigurationValid lets callers check both settings before calling
 * GuestFromAdvancedServer. The request itself goes through the injected HTTP client context with a
 * dedicated endpoint.
 */
using System;
using System.Threading.Tasks;
using Arbus.JetBrains.Annotations;
using Arbus.Network;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WaiterServer;
using WaiterServer.Application.Integrations.Card5.Endpoints;
using WaiterServer.Application.Integrations.Card5.Responses;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application.Integrations.Card5
{
    [Transient]
    [UsedImplicitly]
    public class Card5Advanced
    {
        private readonly IHttpClientContext _httpContext;
        private readonly IOptionsMonitor<CardAdvancedLoyalty> _optionsMonitor;
        private readonly ILogger<Card5Advanced> _logger;

        public Card5Advanced([NotNull] IHttpClientContext httpContext, [NotNull] IOptionsMonitor<CardAdvancedLoyalty> optionsMonitor)
        {
            _httpContext = httpContext;
            _optionsMonitor = optionsMonitor;
            _logger = LogHost.GetLogger<Card5Advanced>();
        }

        /// <summary>
        /// True only when both Url and AuthorizationHeader are non-blank, so leaving either at its
        /// empty default makes this false.
        /// </summary>
        public bool ConfigurationValid =>
            !string.IsNullOrWhiteSpace(_optionsMonitor.CurrentValue.Url) &&
            !string.IsNullOrWhiteSpace(_optionsMonitor.CurrentValue.AuthorizationHeader);

        public async Task<CardAdvancedResult> GuestFromAdvancedServer(string scannedValue)
        {
            _logger.LogInformation("Trying to find client on Card5 Advanced Server.");

            // The scanned value is appended to Url as is, so Url must end where the value belongs;
            // for example, a Url ending in "/guest/" plus "123" gives ".../guest/123".
            var address = new Uri(_optionsMonitor.CurrentValue.Url + scannedValue);
            var result = await _httpContext.RunEndpoint(new GetGuestFromAdvancedServerApiEndpoint(address, _optionsMonitor.CurrentValue.AuthorizationHeader));

            _logger.LogInformation($"Guest '{result.FirstName} {result.LastName}', Phone='{result.Phone}'");
            return result;
        }
    }
}
