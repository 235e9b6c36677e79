// Stands in for the Arbus.Network HTTP client library (not served by any registry): an endpoint is
// a method, a path relative to the context's base address (or an absolute address), a body, its own
// request headers and a timeout. Bodies are JSON written and read with System.Text.Json.
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Arbus.Network.ContentSerializers;

namespace Arbus.Network
{
    public abstract class ApiEndpoint
    {
        protected ApiEndpoint(HttpMethod method, string path)
        {
            Method = method;
            Path = path;
        }

        public HttpMethod Method { get; }

        public string Path { get; }

        public virtual TimeSpan Timeout => TimeSpan.FromSeconds(30);

        public virtual HttpContent CreateContent() => null;

        protected internal virtual void AddRequestHeaders(HttpRequestHeaders headers)
        {
        }

        protected virtual StringContent ToJson(object value) => JsonContentSerializer.Serialize(value);

        protected static async Task<T> FromJson<T>(HttpContent content)
        {
            var json = await content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonSerializer.Deserialize<T>(json, JsonContentSerializer.Options);
        }
    }

    public abstract class ApiEndpoint<T> : ApiEndpoint
    {
        protected ApiEndpoint(HttpMethod method, string path) : base(method, path)
        {
        }

        public virtual async ValueTask<T> GetResponse(HttpResponseMessage responseMessage)
        {
            return await FromJson<T>(responseMessage.Content).ConfigureAwait(false);
        }
    }
}

namespace Arbus.Network.ContentSerializers
{
    public static class JsonContentSerializer
    {
        public static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
        };

        public static StringContent Serialize(object value)
        {
            return new StringContent(JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Options), Encoding.UTF8, "application/json");
        }
    }
}

// 009's controllers import this namespace of the library without using a type of it (a namespace exists by its types).
namespace Arbus.Network.Extensions { internal static class NamespaceAnchor { } }
