/*
 * Maps a loyalty user from JSON. Only OperationId is numeric, and it is nullable, so a missing
 * value stays null; bonus, discount, sum and dates stay strings as received.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class User
    {
        [JsonProperty("user_id")] public string UserId { get; set; }

        [JsonProperty("operation_id")] public int? OperationId { get; set; }

        [JsonProperty("first_name")] public string FirstName { get; set; }

        [JsonProperty("last_name")] public string LastName { get; set; }

        [JsonProperty("phone")] public string Phone { get; set; }
        [JsonProperty("barcode")] public string Barcode { get; set; }
        [JsonProperty("birthday")] public string Birthday { get; set; }
        [JsonProperty("bonus")] public string Bonus { get; set; }

        [JsonProperty("created_at")] public string CreatedAt { get; set; }

        [JsonProperty("date_last")] public string DateLast { get; set; }

        [JsonProperty("discount")] public string Discount { get; set; }

        [JsonProperty("loyalty_level")] public string LoyaltyLevel { get; set; }

        [JsonProperty("summ")] public string Summ { get; set; }

        /// <summary>
        /// Puts the last name first, e.g. LastName "Doe" and FirstName "Jane" give "Doe Jane"; a
        /// null part counts as empty, and JsonIgnore keeps it out of the JSON.
        /// </summary>
        [JsonIgnore] public string FullName => LastName + " " + FirstName;

        public override string ToString()
        {
            // A null OperationId prints as empty text.
            return $"User {UserId}, OperaionId {OperationId}, ";
        }
    }
}
