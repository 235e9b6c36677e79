/*
 * Checks that a given POS address is reachable and accepts the configured credentials by
 * requesting an access token from it. The address is validated first. A token endpoint is then
 * built from that address and the current UserName and UserSecret, and run through the injected
 * HTTP context.
 */
using System;
using System.Threading.Tasks;
using Arbus.JetBrains.Annotations;
using Arbus.Network;
using Microsoft.Extensions.Options;
using WaiterServer;
using WaiterServer.Application.Integrations.Card5.Endpoints;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.ConfigJson;

namespace WaiterServer.Infrastructure.Servers.Card5
{
    [Transient]
    [UsedImplicitly]
    public class Card5PosConnectionChecker
    {
        private readonly IOptionsMonitor<CardLoyaltySystem> _configuration;
        private readonly IHttpClientContext _serverContext;

        public Card5PosConnectionChecker([NotNull] IOptionsMonitor<CardLoyaltySystem> configuration, [NotNull] IHttpClientContext serverContext)
        {
            _configuration = configuration;
            _serverContext = serverContext;
        }

        public Task CheckConnection(string address)
        {
            // Because the method is not async, validation errors are thrown directly to the caller
            // rather than inside the returned task.
            ValidateServerAddress(address);

            var endpoint = new AccessTokenEndpoint(address, _configuration.CurrentValue.UserName, _configuration.CurrentValue.UserSecret);
            return _serverContext.RunEndpoint(endpoint);
        }

        private static void ValidateServerAddress(string address)
        {
            if (string.IsNullOrEmpty(address))
                throw new ArgumentException("Pos address is empty");

            // Relative paths and malformed strings are rejected before any request is made.
            if (!Uri.IsWellFormedUriString(address, UriKind.Absolute))
                throw new ArgumentException("Pos address in invalid format");
        }
    }
}
