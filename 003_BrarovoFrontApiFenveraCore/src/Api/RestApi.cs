/*
 * Wraps one RestClient bound to the base URL. Every public call builds a RestRequest through
 * Request and runs it through Post (synchronous) or GetAsync. The call is logged through Log and
 * the raw response is handed back, so callers read status and content themselves and nothing
 * throws on an error status. The _disposed source is linked into each GET so that Dispose stops
 * any GET still waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Brarovo.Front.Api.Fenvera.Core.Models;
using RestSharp;
using RestSharp.Serialization;

namespace Brarovo.Front.Api.Fenvera.Core.Api
{
    /// <summary>
    /// Client of the Fenvera loyalty API. Bodies and replies are JSON written and read by
    /// Newtonsoft, so the models' JsonProperty names are the wire names. Every call sends the
    /// Authorization key; Dispose cancels calls still running.
    /// </summary>
    public class RestApi : IDisposable
    {
        private readonly RestClient _client;
        private readonly ILogger _logger;
        /// <summary>
        /// Cancelled by Dispose. Only GetAsync links it into its token, so the synchronous POSTs
        /// run to the end regardless.
        /// </summary>
        private readonly CancellationTokenSource _disposed = new CancellationTokenSource();

        public RestApi(string authorization, string baseUrl, ILogger logger)
        {
            _logger = logger;
            _client = new RestClient(baseUrl);
            // Replaces RestSharp's own serializer, so AddJsonBody bodies and Execute<T> replies
            // both go through JsonConvert.
            _client.UseSerializer(() => new NewtonsoftSerializer());
            // A null key is sent as an empty Authorization header rather than being left out.
            _client.AddDefaultHeader("Authorization", authorization ?? string.Empty);
        }

        public IRestResponse SearchUser(object search) => Post("user/search", search);

        /// <summary>Sends the order and opens a loyalty operation; the reply is a CardResponse.</summary>
        public IRestResponse SendData(object order) => Post("operation", order);

        /// <summary>
        /// Works like Post but to any resource, and the reply is deserialized into T by
        /// NewtonsoftSerializer.
        /// </summary>
        public IRestResponse<T> SendData<T>(object order, string resource)
        {
            var response = _client.Execute<T>(Request(resource, Method.POST, order));
            Log(response);
            return response;
        }

        /// <summary>Asks the service to send the guest a code; the reply holds the code in "number".</summary>
        public IRestResponse Verify(ConfirmRequest request) => Post("user/verify", request);

        public IRestResponse WriteOff(object request) => Post("operation/write-off", request);

        public IRestResponse SubmitOperation(ConfirmRequest request) => Post("operation/submit", request);

        public IRestResponse OperationReturn(ReturnPayment request) => Post("operation/return", request);

        public IRestResponse SendSms(SendSmsRequest request) => Post("sms", request);

        /// <summary>
        /// The dictionary goes out as a JSON object of its keys and values, not as form fields.
        /// </summary>
        public IRestResponse CreateUser(Dictionary<string, string> form) => Post("user/create", form);

        public IRestResponse SendUserCard(object request) => Post("user/send-card", request);

        public Task<IRestResponse<QrLink>> PrintQrForm(CancellationToken token) => GetAsync<QrLink>("qr-form", token);

        public Task<IRestResponse<List<T>>> GetRegistrationForm<T>() => GetAsync<List<T>>("registration/form", CancellationToken.None);

        private IRestResponse Post(string resource, object body)
        {
            var response = _client.Execute(Request(resource, Method.POST, body));
            Log(response);
            return response;
        }

        private async Task<IRestResponse<T>> GetAsync<T>(string resource, CancellationToken token)
        {
            // The linked token cancels when either the caller's token or Dispose fires. After
            // Dispose, every new GET starts already cancelled.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _disposed.Token))
            {
                var response = await _client.ExecuteAsync<T>(Request(resource, Method.GET, null), linked.Token).ConfigureAwait(false);
                Log(response);
                return response;
            }
        }

        private static RestRequest Request(string resource, Method method, object body)
        {
            var request = new RestRequest(resource, method);
            // A null body leaves the request without content, as for the GET calls.
            if (body != null)
                request.AddJsonBody(body);
            return request;
        }

        private void Log(IRestResponse response)
        {
            // Failures are logged at warning level with the reply content appended. Successes log
            // only the method, resource, status and error message.
            var message = $"[RestApi] {response.Request.Method} {response.Request.Resource} => {(int)response.StatusCode} {response.ErrorMessage}";
            if (response.IsSuccessful) _logger?.LogInformation(message);
            else _logger?.LogWarning(message + " " + response.Content);
        }

        public void Dispose()
        {
            _disposed.Cancel();
        }

        private sealed class NewtonsoftSerializer : IRestSerializer
        {
            public string ContentType { get; set; } = "application/json";

            /// <summary>
            /// text/plain is listed so that replies labelled that way are still parsed as JSON.
            /// </summary>
            public string[] SupportedContentTypes { get; } = { "application/json", "text/json", "text/plain" };

            public DataFormat DataFormat => DataFormat.Json;

            public string Serialize(object obj) => JsonConvert.SerializeObject(obj);

            public string Serialize(Parameter parameter) => Serialize(parameter.Value);

            public T Deserialize<T>(IRestResponse response) => JsonConvert.DeserializeObject<T>(response.Content);
        }
    }
}
