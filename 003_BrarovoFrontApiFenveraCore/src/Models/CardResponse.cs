/*
 * Maps a card lookup reply: an int status, a verify flag, the matched User and four Card slots
 * that share the Card shape. A slot missing from the JSON stays null after deserialization.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class CardResponse
    {
        [JsonProperty("status")] public int Status { get; set; }
        [JsonProperty("need_verify")] public bool NeedVerify { get; set; }
        [JsonProperty("user")] public User User { get; set; }
        [JsonProperty("chopcard")] public Card ChopCard { get; set; }
        [JsonProperty("coupon")] public Card Coupon { get; set; }
        [JsonProperty("discount")] public Card Discount { get; set; }
        [JsonProperty("cashback")] public Card CashBack { get; set; }
    }
}
