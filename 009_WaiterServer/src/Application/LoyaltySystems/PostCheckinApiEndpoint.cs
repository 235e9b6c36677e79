/*
 * Describes the external check-in POST: the request object is sent as JSON, and the reply becomes
 * either an empty DefaultResponse or an exception.
 */
using Arbus.Network.Abstractions;
using Arbus.Network.ContentSerializers;
using System.Net.Http;
using System.Threading.Tasks;

namespace WaiterServer.Application.LoyaltySystems
{
    public class PostCheckinApiEndpoint : ApiEndpoint<ExternalLoyaltySystem.DefaultResponse>
    {
        private readonly ExternalLoyaltySystem.CheckinRequest _checkinRequest;

        public override string Path { get; }

        public override HttpMethod Method => HttpMethod.Post;

        public override TimeSpan Timeout => TimeSpan.FromSeconds(7);

        public PostCheckinApiEndpoint(Uri uri, ExternalLoyaltySystem.CheckinRequest checkinRequest)
        {
            Path = uri.ToString();
            _checkinRequest = checkinRequest;
        }

        public override HttpContent CreateContent()
        {
            return JsonContentSerializer.Serialize(_checkinRequest);
        }

        public override async Task<ExternalLoyaltySystem.DefaultResponse> GetResponse(HttpContent httpContent)
        {
            var rawString = await httpContent.ReadAsStringAsync().ConfigureAwait(false);
            // An empty or whitespace body counts as success, so deserialization is skipped; a
            // reply without a waiter message is treated the same way.
            if (string.IsNullOrWhiteSpace(rawString))
            {
                return new ExternalLoyaltySystem.DefaultResponse();
            }

            var loyalytyResponse = DefaultJsonSerializer.Deserialize<ExternalLoyaltySystem.DefaultResponse>(rawString);
            if (string.IsNullOrWhiteSpace(loyalytyResponse?.WaiterMessage))
            { 
                return new ExternalLoyaltySystem.DefaultResponse();
            }

            // A non-blank waiter message is treated as failure. Throwing makes the task from
            // ExternalLoyaltySystem.Checkin fault with that text.
            throw new Exception(loyalytyResponse.WaiterMessage);
        }
    }
}
