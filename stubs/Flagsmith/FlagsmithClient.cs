// Stands in for the Flagsmith .NET client (FlagsmithClient, FlagsmithConfiguration, IFlags, ITrait,
// Trait): asks the flags server for an identity's flags over HTTP, as the real client does.
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Flagsmith
{
    public class FlagsmithConfiguration
    {
        public string EnvironmentKey { get; set; }
        public string ApiUrl { get; set; }
        public ILogger Logger { get; set; }
    }

    public interface ITrait
    {
        string GetTraitKey();
        object GetTraitValue();
        bool Transient { get; }
    }

    public class Trait : ITrait
    {
        private readonly string _key;
        private readonly object _value;

        public Trait(string traitKey, object traitValue, bool transient = false)
        {
            _key = traitKey;
            _value = traitValue;
            Transient = transient;
        }

        public bool Transient { get; }
        public string GetTraitKey() => _key;
        public object GetTraitValue() => _value;
    }

    public interface IFlags
    {
        Task<string> GetFeatureValue(string featureName);
    }

    public class FlagsmithClient
    {
        private readonly FlagsmithConfiguration _configuration;

        public FlagsmithClient(FlagsmithConfiguration configuration) => _configuration = configuration;

        /// <summary>POST {ApiUrl}identities/ with the identity and its traits; answers its flags.</summary>
        public async Task<IFlags> GetIdentityFlags(string identifier, List<ITrait> traits)
        {
            var body = new JObject
            {
                ["identifier"] = identifier,
                ["traits"] = new JArray((traits ?? []).Select(t => new JObject
                {
                    ["trait_key"] = t.GetTraitKey(),
                    ["trait_value"] = JToken.FromObject(t.GetTraitValue() ?? string.Empty),
                    ["transient"] = t.Transient
                }))
            };
            // Each call makes its own HttpClient with a fixed ten-second timeout and sends the
            // request once; unlike the Flagsmith client's configuration, this one has no timeout,
            // retry or default-flag-handler setting.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var request = new HttpRequestMessage(HttpMethod.Post, _configuration.ApiUrl.TrimEnd('/') + "/identities/")
            {
                Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("X-Environment-Key", _configuration.EnvironmentKey);
            try
            {
                using var response = await http.SendAsync(request).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new FlagsmithAPIError($"Flagsmith answered {(int)response.StatusCode}: {text}");
                return new Flags((JArray)JObject.Parse(text)["flags"] ?? []);
            }
            catch (HttpRequestException e)
            {
                _configuration.Logger?.LogError(e, "Flagsmith request failed");
                throw new FlagsmithAPIError(e.Message);
            }
        }

        private class Flags(JArray flags) : IFlags
        {
            /// <summary>
            /// An unknown name always throws here, because no default flag handler can be set to
            /// supply a value instead.
            /// </summary>
            private JToken Find(string name) =>
                flags.FirstOrDefault(f => (string)f["feature"]?["name"] == name)
                ?? throw new FlagsmithClientError($"No feature found with name '{name}'");

            public Task<string> GetFeatureValue(string featureName) =>
                Task.FromResult(Find(featureName)["feature_state_value"]?.ToString());
        }
    }

    public class FlagsmithAPIError(string message) : Exception(message);

    public class FlagsmithClientError(string message) : Exception(message);
}
