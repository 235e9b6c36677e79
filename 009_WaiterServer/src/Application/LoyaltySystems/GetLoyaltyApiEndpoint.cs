/*
 * Describes the external loyalty GET: the whole absolute URI becomes Path, the body is read as a
 * LoyaltyResponse, and each call is limited to 7 seconds.
 */
using Arbus.Network.Abstractions;
using System.Net.Http;
using Waiter.Shared.Domain;
using Waiter.Shared.Dto;

namespace WaiterServer.Application.LoyaltySystems
{
    public class GetLoyaltyApiEndpoint : ApiEndpoint<ExternalLoyaltySystem.LoyaltyResponse>
    {
        public override string Path { get; }

        public override HttpMethod Method => HttpMethod.Get;

        public override TimeSpan Timeout => TimeSpan.FromSeconds(7);

        public GetLoyaltyApiEndpoint(Uri uri)
        {
            Path = uri.ToString();
        }
    }
}
