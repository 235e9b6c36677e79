// Stands in for the Arbus.Network library's shared System.Text.Json settings.
using System.Text.Json;

namespace Arbus.Network
{
    public static class GlobalJsonSerializerOptions
    {
        public static JsonSerializerOptions Options { get; } = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };
    }
}
