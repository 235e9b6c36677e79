/*
 * Sends DELETE orders/{orderId}/checkin with the waiter pin to undo a check-in, allowing five
 * seconds, and reads the reply the same way as the check-in endpoint.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Arbus.Network;
using WaiterServer.Infrastructure.Servers.ExternalLoyalty.Requests;
using WaiterServer.Infrastructure.Servers.ExternalLoyalty.Responses;

namespace WaiterServer.Infrastructure.Servers.ExternalLoyalty.Endpoints;

public class UncheckinApiEndpoint : ApiEndpoint<DefaultResponse>
{
    private readonly UncheckinRequest _uncheckinRequest;

    public UncheckinApiEndpoint(Guid orderId, string waiterPin) : base(HttpMethod.Delete, $"orders/{orderId}/checkin")
    {
        _uncheckinRequest = new(waiterPin);
    }

    public override TimeSpan Timeout => TimeSpan.FromSeconds(5);

    public override HttpContent CreateContent() => this.ToJson(_uncheckinRequest);

    public override async ValueTask<DefaultResponse> GetResponse(HttpResponseMessage responseMessage)
    {

        var content = await responseMessage.Content.ReadAsStringAsync()
            .ConfigureAwait(false);
        // An empty body means success without parsing.
        if (string.IsNullOrWhiteSpace(content))
            return new DefaultResponse();
        var parsedContent = JsonSerializer.Deserialize<DefaultResponse>(content, GlobalJsonSerializerOptions.Options);

        // A non-blank WaiterMessage is thrown as an Exception carrying that text; null JSON or a
        // blank message gives a plain DefaultResponse.
        return string.IsNullOrWhiteSpace(parsedContent?.WaiterMessage)
            ? new DefaultResponse()
            : throw new Exception(parsedContent.WaiterMessage);
    }

}
