/*
 * Holds a CardResponse and a point-of-sale string and converts them to and from JSON text with
 * Newtonsoft.Json. Deserialize does not throw: empty input and parse failures both return null, a
 * failure first passing its exception to the optional callback.
 */
using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class OrderCustomData
    {
        public static string Key = "Fenvera_CustomData";

        public CardResponse CardResponse { get; set; }
        public string PointOfSale { get; set; }

        public static OrderCustomData Deserialize(string data, Action<Exception> onErr = null)
        {
            if (string.IsNullOrEmpty(data))
                return null;

            try
            {
                var converted = JsonConvert.DeserializeObject<OrderCustomData>(data);
                return converted;
            }
            catch (Exception e)
            {
                if (onErr != null)
                    onErr(e);

                return null;
            }
        }

        public static string Serialize(OrderCustomData data)
        {
            // A null argument yields the text "null".
            return JsonConvert.SerializeObject(data);
        }
    }
}
