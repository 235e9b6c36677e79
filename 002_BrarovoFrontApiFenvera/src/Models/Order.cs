/*
 * JSON model of an order posted to the "precheck" endpoint, with snake_case names set through
 * Newtonsoft attributes.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Models
{
    public class Order
    {
        /// <summary>
        /// Platform interfaces such as the point of sale, guests, cashier and items are serialized
        /// by Json.NET from their public properties.
        /// </summary>
        [JsonProperty(PropertyName = "point_of_sale")]
        public IPointOfSale PointOfSale { get; set; }

        [JsonProperty(PropertyName = "order_number")]
        public int OrderNumber { get; set; }
        
        [JsonProperty(PropertyName = "order_list")]
        public List<IOrderRootItem> OrderList { get; set; }

        /// <summary>
        /// "summ" holds the full sum and "summ_with_discount" the result sum;
        /// "gift_certificate_summ" holds the result sum minus any certificate payment, as
        /// BillChequeExtender computes it.
        /// </summary>
        [JsonProperty(PropertyName = "summ")]
        public decimal Sum { get; set; }
        
        [JsonProperty(PropertyName = "summ_with_discount")]
        public decimal SumWithDiscount { get; set; }
        
        [JsonProperty(PropertyName = "gift_certificate_summ")]
        public decimal SumGiftCertificate { get; set; }
        
        [JsonProperty(PropertyName = "guests")]
        public List<IOrderGuestItem> Guests { get; set; }
        
        [JsonProperty(PropertyName = "cashier")]
        public IUser Cashier { get; set; }
        
        /// <summary>
        /// BillChequeExtender sets Barcode but neither Phone nor UserId, so those two are
        /// serialized as null there.
        /// </summary>
        [JsonProperty(PropertyName = "phone")]
        public string Phone { get; set; }
        
        [JsonProperty(PropertyName = "barcode")]
        public string Barcode { get; set; }
        
        [JsonProperty(PropertyName = "user_id")]
        public string UserId { get; set; }
    }
}
