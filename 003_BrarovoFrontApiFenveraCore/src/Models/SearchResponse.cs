/*
 * Maps a search reply; the JSON key user holds an array, so it binds to a list of User.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models
{
    public class SearchResponse
    {
        [JsonProperty("status")] public int Status { get; set; }

        [JsonProperty("user")] public List<User> Users { get; set; }
    }
}
