/*
 * Fetches an order's loyalty data from the external loyalty server and turns it into a
 * ClientLoyalty. GetResponse picks a reader by the response Content-Type: JSON holds only the
 * loyalty part, while multipart/form-data carries a part named loyalty and an optional part named
 * photo. Both paths share GetLoyaltyResult, which maps the server's LoyaltyResponse into a
 * WaiterLoyaltyResult.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Arbus.Network;
using Waiter.Shared.Domain;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.LoyaltySystems;
using WaiterServer.Infrastructure.Servers.ExternalLoyalty.Responses;

namespace WaiterServer.Infrastructure.Servers.ExternalLoyalty.Endpoints;

public class GetLoyaltyApiEndpoint : ApiEndpoint<ClientLoyalty>
{
    /// <summary>
    /// Content-Disposition names that identify the parts of a multipart response.
    /// </summary>
    public const string LoyaltyContentDisposition = "loyalty";
    public const string PhotoContentDisposition = "photo";

    public GetLoyaltyApiEndpoint(Guid orderId) : base(HttpMethod.Get, $"orders/{orderId}/loyalty")
    {
    }

    public override TimeSpan Timeout => TimeSpan.FromSeconds(7);

    public override ValueTask<ClientLoyalty> GetResponse(HttpResponseMessage responseMessage)
    {
        var contentType = responseMessage.Content.Headers.ContentType;

        if (IsJsonContent(contentType))
            return GetResponseFromJson(responseMessage.Content);

        if (IsMultipartContent(contentType))
            return GetLoyaltyFromMultipart(responseMessage.Content);

        // Any other media type, such as text/html, ends the call with
        // UnsupportedMediaTypeException.
        throw new UnsupportedMediaTypeException($"Can not read response with Content-Type: {contentType}", contentType);
    }

    private static bool IsJsonContent(MediaTypeHeaderValue contentType)
        => contentType.MediaType == "application/json";

    private static bool IsMultipartContent(MediaTypeHeaderValue contentType)
        => contentType.MediaType == "multipart/form-data";

    private async ValueTask<ClientLoyalty> GetResponseFromJson(HttpContent content)
    {
        var waiterLoyalty = await GetLoyaltyResult(content).ConfigureAwait(false);
        // A JSON response carries no photo, so the photo bytes are null.
        return new ClientLoyalty(waiterLoyalty, null);
    }

    private static async ValueTask<ClientLoyalty> GetLoyaltyFromMultipart(HttpContent content)
    {
        var multipartProvider = await content.ReadAsMultipartAsync().ConfigureAwait(false);
        var waiterLoyalty = await GetLoyaltyFromMultipart(multipartProvider).ConfigureAwait(false);
        var photoBytes = await GetPhotoFromMultipart(multipartProvider).ConfigureAwait(false);

        return new ClientLoyalty(waiterLoyalty, photoBytes);
    }

    private static ValueTask<WaiterLoyaltyResult> GetLoyaltyFromMultipart(MultipartStreamProvider provider)
    {
        // First throws InvalidOperationException when no part is named loyalty, so that part is
        // required while the photo part is not.
        var loyaltyContent = provider.Contents.First(x => x.Headers.ContentDisposition.Name == LoyaltyContentDisposition);
        return GetLoyaltyResult(loyaltyContent);
    }

    private static async ValueTask<WaiterLoyaltyResult> GetLoyaltyResult(HttpContent content)
    {
        var loyaltyResponse = await FromJson<LoyaltyResponse>(content).ConfigureAwait(false);

        // A non-blank WaiterMessage yields a result carrying only that message. Otherwise the gift
        // SKUs, the wallets and one program result holding an upsale per suggestion are returned;
        // for example, suggestions "Dessert" and "Coffee" give two upsales.
        return string.IsNullOrWhiteSpace(loyaltyResponse.WaiterMessage)
            ? new WaiterLoyaltyResult(
                new LoyaltyResult
                {
                    ProductGiftsSKU = loyaltyResponse.ProductSKUs,
                    ProgramResults =
                    [
                        new LoyaltyProgramResult
                        {
                            Upsales = loyaltyResponse.Suggestions.Select(x => new Upsale { SuggestionText = x })
                                .ToArray()
                        }
                    ]
                }, loyaltyResponse.UserWallets)
            : new WaiterLoyaltyResult(loyaltyResponse.WaiterMessage);
    }

    private static Task<byte[]?> GetPhotoFromMultipart(MultipartStreamProvider provider)
    {
        var photoContent = provider.Contents.FirstOrDefault(x => x.Headers.ContentDisposition.Name == PhotoContentDisposition);
        // A missing photo part makes photoContent null, and the ?? turns that into a completed
        // task with a null result.
        return photoContent?.ReadAsByteArrayAsync()! ?? Task.FromResult<byte[]?>(null);
    }
}
