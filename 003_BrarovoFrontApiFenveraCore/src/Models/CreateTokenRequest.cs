/*
 * Request body carrying one identifier; it is a public field, which Newtonsoft.Json serializes
 * like a property.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class CreateTokenRequest
    {
        [JsonProperty("identifier")] public string Identifier;
    }
}
