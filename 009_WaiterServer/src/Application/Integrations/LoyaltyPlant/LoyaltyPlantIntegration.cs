/*
 * Posts a scanned QR code request as JSON to the quickresponsecode endpoint under the configured
 * LoyaltyPlant URL and returns the typed reply. When the integration is disabled, it returns a
 * failed response without making any call. Settings are read through IOptionsMonitor on each use,
 * so a changed URL or Enabled flag applies to the next request.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Arbus.Network;
using Microsoft.Extensions.Options;
using Waiter.Shared.Network.DTO;
using WaiterServer.Infrastructure.ConfigJson;

namespace WaiterServer.Application.Integrations.LoyaltyPlant
{
    /// <summary>
    /// Sends a QR code scanned by the waiter to the LoyaltyPlant server ({Loyalty:LoyaltyPlant:Url})
    /// and returns its answer as it is.
    /// </summary>
    [Transient]
    public class LoyaltyPlantIntegration : HttpClientContext
    {
        private readonly IOptionsMonitor<LoyaltyPlantSystem> _configuration;

        public LoyaltyPlantIntegration(INativeHttpClient client, IOptionsMonitor<LoyaltyPlantSystem> configuration) : base(client)
        {
            _configuration = configuration;
        }

        public Task<LoyaltyPlantResponseDto> Execute(LoyaltyPlantRequestDto dto)
        {
            if (!_configuration.CurrentValue.Enabled)
                return Task.FromResult(new LoyaltyPlantResponseDto { Success = false, Message = "LoyaltyPlant is not enabled." });

            return RunEndpoint(new QuickResponseCodeEndpoint(dto));
        }

        public override Uri GetBaseUri() => new Uri(_configuration.CurrentValue.Url.TrimEnd('/') + "/");

        private sealed class QuickResponseCodeEndpoint : ApiEndpoint<LoyaltyPlantResponseDto>
        {
            private readonly LoyaltyPlantRequestDto _dto;

            public QuickResponseCodeEndpoint(LoyaltyPlantRequestDto dto) : base(HttpMethod.Post, "quickresponsecode") => _dto = dto;

            public override TimeSpan Timeout => TimeSpan.FromSeconds(7);

            public override HttpContent CreateContent() => ToJson(_dto);
        }
    }
}
