/*
 * Maps a token listing: an int limit plus the TokenResponse entries; Tokens stays null when the
 * key is absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class GetTokenResponse
    {
        [JsonProperty("limit")] public int Limit;

        [JsonProperty("tokens")] public List<TokenResponse> Tokens;
    }
}
