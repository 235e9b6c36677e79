/*
 * One entry of a token listing: identifier, token and boolean status, as public fields.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class TokenResponse
    {
        [JsonProperty("identifier")] public string Identifier;

        [JsonProperty("token")] public string Token;

        [JsonProperty("status")] public bool Status;
    }
}
