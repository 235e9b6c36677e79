/*
 * Return request body: the User and the returned amount as a decimal under summ_return.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class ReturnPayment
    {
        [JsonProperty("user")] public User User { get; set; }

        [JsonProperty("summ_return")] public decimal Sum { get; set; }
    }
}
