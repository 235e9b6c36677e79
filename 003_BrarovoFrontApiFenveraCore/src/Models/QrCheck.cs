/*
 * Maps the QR block of a created card reply: a title, the QR payload text and a description.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class QrCheck
    {
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("qr")] public string Qr { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
    }
}
