/*
 * Settings for a QR link and the messages around it, exposed through a settable static Instance.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class QrLink
    {
        private static QrLink _instance;

        public static QrLink Instance
        {
            get
            {
                // Until a value is assigned, each get builds a new object with PrintWhenNoLoyalty
                // false and does not store it, so changes made to it are lost.
                return _instance ?? new QrLink
                {
                    PrintWhenNoLoyalty = false
                };
            }
            set => _instance = value;
        }

        [JsonProperty("qr_when_noloyalty")] public bool PrintWhenNoLoyalty { get; set; }
        [JsonProperty("link")] public string Link { get; set; }
        [JsonProperty("message_before")] public string MessageBefore { get; set; }
        [JsonProperty("message_after")] public string MessageAfter { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }
}
