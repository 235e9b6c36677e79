/*
 * Maps a token creation reply into public fields: the identifier with its token, a boolean status
 * and an int limit.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class CreateTokenResponse
    {
        [JsonProperty("identifier")] public string Identifier;

        [JsonProperty("token")] public string Token;

        [JsonProperty("status")] public bool Status;

        [JsonProperty("limit")] public int Limit;
    }
}
