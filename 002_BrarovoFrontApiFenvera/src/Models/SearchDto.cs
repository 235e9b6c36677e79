/*
 * JSON model for a user search request, carrying the restaurant as point_of_sale, a phone or
 * barcode, and the cashier.
 */
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Models
{
    public class SearchDto
    {
        [JsonProperty(PropertyName = "point_of_sale")]
        public IRestaurant PointOfSale { get; set; }

        [JsonProperty(PropertyName = "phone")]
        public string Phone { get; set; }

        [JsonProperty(PropertyName = "barcode")]
        public string Barcode { get; set; }

        [JsonProperty(PropertyName = "cashier")]
        public IUser Cashier { get; set; }
    }
}
