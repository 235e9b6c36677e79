/*
 * Client for the external loyalty server: each method builds an endpoint for one order and runs it
 * through the HttpClientContext base, against the base address from ExternalLoyaltyConfiguration.
 * Check-in and uncheck-in send the configured waiter pin; the loyalty and payment-limit calls send
 * only the order id.
 */
using System;
using System.Threading.Tasks;
using Arbus.Network;
using Microsoft.Extensions.Options;
using WaiterServer.Application.LoyaltySystems;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.Servers.ExternalLoyalty.Endpoints;
using WaiterServer.Infrastructure.Servers.ExternalLoyalty.Responses;

namespace WaiterServer.Infrastructure.Servers.ExternalLoyalty
{
    /// <summary>
    /// Registered as transient, so each resolution reads the configuration as it stands then.
    /// </summary>
    [Transient(typeof(IExternalLoyaltyServer))]
    public class ExternalLoyaltyServer : HttpClientContext, IExternalLoyaltyServer
    {
        private readonly string _baseUrl;
        private readonly string _waiterPin;

        public ExternalLoyaltyServer(
            INativeHttpClient httpClientHandler,
            IOptionsMonitor<ExternalLoyaltyConfiguration> externalLoyaltyConfig)
            : base(httpClientHandler)
        {
            // The URL and pin are copied from CurrentValue once here; a later configuration change
            // reaches only instances created after it.
            _baseUrl = externalLoyaltyConfig.CurrentValue.Url!;
            _waiterPin = externalLoyaltyConfig.CurrentValue.WaiterPin;
        }

        public Task Checkin(Guid orderId, string scannedValue)
        {
            var endpoint = new PostCheckinApiEndpoint(orderId, scannedValue, _waiterPin);
            // The returned task faults when the server answers with a WaiterMessage, since
            // PostCheckinApiEndpoint throws it.
            return RunEndpoint<DefaultResponse>(endpoint);
        }

        public Task Uncheckin(Guid orderId)
        {
            var endpoint = new UncheckinApiEndpoint(orderId, _waiterPin);
            return RunEndpoint<DefaultResponse>(endpoint);
        }

        public Task<ClientLoyalty> GetClientLoyaltyForOrder(Guid orderId)
        {
            var endpoint = new GetLoyaltyApiEndpoint(orderId);
            return RunEndpoint<ClientLoyalty>(endpoint);
        }

        public Task<Waiter.Shared.Network.DTO.PaymentLimitsResponseDto?> GetPaymentLimits(Guid orderId)
        {
            var endpoint = new PaymentLimitsApiEndpoint(orderId);
            return RunEndpoint<Waiter.Shared.Network.DTO.PaymentLimitsResponseDto>(endpoint);
        }

        public override Uri GetBaseUri()
        {
            return new Uri(_baseUrl);
        }
    }
}
