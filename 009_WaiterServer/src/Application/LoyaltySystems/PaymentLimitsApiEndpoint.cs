/*
 * Describes the external payment-limits GET, read straight into PaymentLimitsResponseDto, with the
 * full URI as Path and a 4-second timeout.
 */
using Arbus.Network.Abstractions;
using System.Net.Http;
using Waiter.Shared.Dto;

namespace WaiterServer.Application.LoyaltySystems
{
    public class PaymentLimitsApiEndpoint : ApiEndpoint<PaymentLimitsResponseDto>
    {
        public override string Path { get; }

        public override HttpMethod Method => HttpMethod.Get;

        public override TimeSpan Timeout => TimeSpan.FromSeconds(4);

        public PaymentLimitsApiEndpoint(Uri uri)
        {
            Path = uri.ToString();
        }
    }
}
