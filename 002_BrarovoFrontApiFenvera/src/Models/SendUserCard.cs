/*
 * JSON model that sends a user card, pairing the restaurant and the user with a send_by string.
 */
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Models
{
    public class SendUserCard
    {
        [JsonProperty(PropertyName = "point_of_sale")]
        public IRestaurant PointOfSale { get; set; }

        [JsonProperty(PropertyName = "user")] 
        public User User { get; set; }

        [JsonProperty(PropertyName = "send_by")]
        public string SendBy { get; set; }
    }
}
