// Stands in for the Arbus.Network HTTP client library (not served by any registry): a context sends
// endpoints to its base address through the native client and throws NetworkException on a failure
// status.
using System.Net.Http;
using System.Net.Http.Headers;
using Arbus.Network.Exceptions;

namespace Arbus.Network
{
    public interface INativeHttpClient
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken);
    }

    public class NativeHttpClient : INativeHttpClient
    {
        private static readonly HttpClient Client = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Client.SendAsync(request, cancellationToken);
        }
    }

    public interface IHttpClientContext
    {
        Task RunEndpoint(ApiEndpoint endpoint);
        Task<T> RunEndpoint<T>(ApiEndpoint<T> endpoint);
    }

    public abstract class HttpClientContext : IHttpClientContext
    {
        private readonly INativeHttpClient _client;

        protected HttpClientContext(INativeHttpClient client)
        {
            _client = client;
        }

        public abstract Uri GetBaseUri();

        protected virtual void AddHeaders(HttpRequestHeaders headers)
        {
        }

        public async Task RunEndpoint(ApiEndpoint endpoint)
        {
            using var response = await RunEndpointInternal(endpoint).ConfigureAwait(false);
        }

        public async Task<T> RunEndpoint<T>(ApiEndpoint<T> endpoint)
        {
            using var response = await RunEndpointInternal(endpoint).ConfigureAwait(false);
            return await endpoint.GetResponse(response).ConfigureAwait(false);
        }

        public virtual async Task<HttpResponseMessage> RunEndpointInternal(ApiEndpoint endpoint)
        {
            using var request = new HttpRequestMessage(endpoint.Method, new Uri(GetBaseUri(), endpoint.Path));
            request.Content = endpoint.CreateContent();
            AddHeaders(request.Headers);
            endpoint.AddRequestHeaders(request.Headers);
            using var timeout = new CancellationTokenSource(endpoint.Timeout);
            HttpResponseMessage response;
            try
            {
                response = await _client.SendAsync(request, timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException e) when (timeout.IsCancellationRequested)
            {
                throw new HttpTimeoutException($"{endpoint.Method} {request.RequestUri} timed out after {endpoint.Timeout}", e);
            }
            if (response.IsSuccessStatusCode)
                return response;

            using (response)
            {
                var body = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                throw new NetworkException(response.StatusCode, string.IsNullOrEmpty(body) ? response.ReasonPhrase : body);
            }
        }
    }
}

namespace Arbus.Network.Exceptions
{
    public class NetworkException : Exception
    {
        public NetworkException(System.Net.HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public System.Net.HttpStatusCode StatusCode { get; }
    }
}
