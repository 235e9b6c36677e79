/*
 * Posts a scanned QR or RFID value and the waiter pin to check a client into an order on the
 * external loyalty server, allowing seven seconds.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Arbus.Network;
using WaiterServer.Infrastructure.Servers.ExternalLoyalty.Requests;
using WaiterServer.Infrastructure.Servers.ExternalLoyalty.Responses;

namespace WaiterServer.Infrastructure.Servers.ExternalLoyalty.Endpoints;

public class PostCheckinApiEndpoint : ApiEndpoint<DefaultResponse>
{
    private readonly CheckinRequest _checkinRequest;

    public PostCheckinApiEndpoint(Guid orderId, string scannedValue, string waiterPin) : base(HttpMethod.Post, $"orders/{orderId}/checkin")
    {
        // The same waiter pin from the settings as the uncheck-in request.
        _checkinRequest = new CheckinRequest(scannedValue, waiterPin);
    }

    public override TimeSpan Timeout => TimeSpan.FromSeconds(7);

    public override HttpContent CreateContent() => this.ToJson(_checkinRequest);

    public override async ValueTask<DefaultResponse> GetResponse(HttpResponseMessage responseMessage)
    {
        var content = await responseMessage.Content.ReadAsStringAsync()
            .ConfigureAwait(false);
        // An empty body counts as success, so it is not parsed at all.
        if (string.IsNullOrWhiteSpace(content))
            return new DefaultResponse();
        var parsedContent = JsonSerializer.Deserialize<DefaultResponse>(content, GlobalJsonSerializerOptions.Options);

        // A non-blank WaiterMessage becomes an exception with that text, which faults the awaiting
        // task; a null parse or a blank message counts as success.
        return string.IsNullOrWhiteSpace(parsedContent?.WaiterMessage)
            ? new DefaultResponse()
            : throw new Exception(parsedContent.WaiterMessage);
    }
}
