/*
 * Maps a verification reply: an int status, the User, an int number and a SendBy string.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class VerifyResponse
    {
        [JsonProperty("status")] public int Status { get; set; }

        [JsonProperty("user")] public User User { get; set; }

        [JsonProperty("number")] public int Number { get; set; }

        [JsonProperty("send_by")] public string SendBy { get; set; }
    }
}
