/*
 * Maps a pre-check reply into public fields: link, message, int status, User and an Xml string;
 * Xml holds raw markup text, not a parsed object.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    [JsonObject]
    public class PreCheckResponse
    {
        [JsonProperty("link")] public string Link;

        [JsonProperty("message")] public string Message;

        [JsonProperty("status")] public int Status;

        [JsonProperty("user")] public User User;

        [JsonProperty("xml")] public string Xml;
    }
}
