/*
 * Describes one balance entry of a loyalty card reply as mapped from JSON. Amounts are decimals,
 * while Value, NotEnough and LoyaltyLevel stay strings. The JSON keys spelled "summ" bind to
 * properties named Sum, so a property can be renamed freely but changing a JsonProperty name
 * breaks binding.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class Card
    {
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
        [JsonProperty("existed_summ")] public decimal ExistedSum { get; set; }
        [JsonProperty("allowed_summ")] public decimal AllowedSum { get; set; }
        [JsonProperty("will_spend")] public bool WillSpend { get; set; }
        [JsonProperty("summ")] public decimal Sum { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
        [JsonProperty("not_enough")] public string NotEnough { get; set; }
        [JsonProperty("loyalty_level")] public string LoyaltyLevel { get; set; }
        [JsonProperty("will_add")] public decimal WillAdd { get; set; }
    }
}
