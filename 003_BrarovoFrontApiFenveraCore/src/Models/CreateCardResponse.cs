using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class CreateCardResponse
    {
        /// <summary>
        /// The JSON name "status" is mapped to an int called Status.
        /// </summary>
        [JsonProperty("status")] public int Status { get; set; }

        [JsonProperty("user")] public User User { get; set; }

        [JsonProperty("link")] public string Link { get; set; }

        [JsonProperty("qr_check")] public QrCheck QrCheck { get; set; }
    }
}
