/*
 * One drop-down option: Text is what shows, because ToString returns it, while Value is kept
 * separately.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Models.Registration
{
    public class ComboBoxValue
    {
        [JsonProperty("value")] public string Value { get; set; }

        [JsonProperty("text")] public string Text { get; set; }

        public override string ToString() => Text;
    }
}
