/*
 * Endpoint for GET orders/{orderId}/paymentLimits with a four-second timeout; the base endpoint
 * reads the reply into PaymentLimitsResponseDto.
 */
using System;
using System.Net.Http;
using Arbus.Network;
using Waiter.Shared.Network.DTO;

namespace WaiterServer.Infrastructure.Servers.ExternalLoyalty.Endpoints;

public class PaymentLimitsApiEndpoint : ApiEndpoint<PaymentLimitsResponseDto>
{
    public PaymentLimitsApiEndpoint(Guid orderId) : base(HttpMethod.Get, $"orders/{orderId}/paymentLimits")
    {
    }

    public override TimeSpan Timeout => TimeSpan.FromSeconds(4);
}
