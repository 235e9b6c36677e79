/*
 * Body for creating a user, with each property written under a cdf_-prefixed JSON key except
 * Barcode. Birthday and Gender are plain strings, so their format is whatever the caller puts in.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class CreateUser
    {
        [JsonProperty("cdf_first_name")] public string FirstName { get; set; }

        [JsonProperty("cdf_last_name")] public string LastName { get; set; }

        [JsonProperty("cdf_phone")] public string Phone { get; set; }

        [JsonProperty("cdf_email")] public string Email { get; set; }

        [JsonProperty("cdf_birthday")] public string Birthday { get; set; }
        [JsonProperty("cdf_gender")] public string Gender { get; set; }

        [JsonProperty("barcode")] public string Barcode { get; set; }
    }
}
