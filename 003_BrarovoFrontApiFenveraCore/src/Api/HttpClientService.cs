/*
 * Sends JSON requests through one HttpClient shared by every instance. PostAsync serializes the
 * body with Newtonsoft and can log it, and GetAsync builds a bare GET. Both go through SendAsync,
 * which adds the headers and reads the reply as text. A non-success status throws
 * HttpRequestException; any other reply is deserialized into TResponse.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Core.Api
{
    public class HttpClientService : IHttpClientService
    {
        /// <summary>
        /// Static, so every instance and call reuse the same client and its connections.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public async Task<TResponse> PostAsync<TRequest, TResponse>(string url, TRequest body, Dictionary<string, string> headers, bool logBody)
        {
            var json = JsonConvert.SerializeObject(body);
            // The body is logged only when logBody is set and StaticLogger.Logger is not null.
            if (logBody)
                StaticLogger.Logger?.LogInformation($"POST {url} {json}");

            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            return await SendAsync<TResponse>(request, headers).ConfigureAwait(false);
        }

        public Task<TResponse> GetAsync<TResponse>(string url, Dictionary<string, string> headers)
        {
            return SendAsync<TResponse>(new HttpRequestMessage(HttpMethod.Get, url), headers);
        }

        private static async Task<TResponse> SendAsync<TResponse>(HttpRequestMessage request, Dictionary<string, string> headers)
        {
            // headers must not be null, since the loop enumerates it. TryAddWithoutValidation
            // returns false rather than throwing for a header the request collection refuses, so
            // such a header is dropped silently.
            foreach (var header in headers)
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);

            using (var response = await Client.SendAsync(request).ConfigureAwait(false))
            {
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The body is read before the status check so the exception text can carry it, in
                // the form "404 GET <uri>: <body>".
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"{(int)response.StatusCode} {request.Method} {request.RequestUri}: {content}");

                return JsonConvert.DeserializeObject<TResponse>(content);
            }
        }
    }
}
