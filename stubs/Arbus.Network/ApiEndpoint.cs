// Stands in for the Arbus.Network HTTP client library (not served by any registry): an endpoint is
// a method, a path relative to the context's base address, a body and a timeout.
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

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

        protected virtual StringContent ToJson(object value)
        {
            return new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
        }
    }

    public abstract class ApiEndpoint<T> : ApiEndpoint
    {
        protected ApiEndpoint(HttpMethod method, string path) : base(method, path)
        {
        }

        public virtual async ValueTask<T> GetResponse(HttpResponseMessage responseMessage)
        {
            var json = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
