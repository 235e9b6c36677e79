/*
 * Maps a confirmation reply: an int status, the User it concerns and a message text.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class ConfirmResponse
    {
        [JsonProperty("status")] public int Status { get; set; }

        [JsonProperty("user")] public User User { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }
}
