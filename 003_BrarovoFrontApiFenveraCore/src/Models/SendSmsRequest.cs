/*
 * SMS request body in public fields; UserIds is a single string, not a list.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class SendSmsRequest
    {
        [JsonProperty("user_ids")] public string UserIds;

        [JsonProperty("sms_message")] public string SmsMessage;
    }
}
