/*
 * Pairs a User with a point of sale; PointOfSale is typed object, so any assigned value is
 * serialized as it is.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class ConfirmRequest
    {
        [JsonProperty("point_of_sale")] public object PointOfSale { get; set; }

        [JsonProperty("user")] public User User { get; set; }
    }
}
