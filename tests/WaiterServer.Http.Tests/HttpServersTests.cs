/*
 * Calls the API and web-admin HTTP servers of the shared plug-in fixture. It covers the landing
 * page, PIN login and its status codes, a route that needs a waiter, and the settings form that
 * writes the configuration file. The settings test parses the admin page's inputs, changes one
 * value and posts the whole form back, so every other field is saved unchanged.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Arbus.Network;
using Waiter.Shared.Network.DTO;
using Xunit;

namespace WaiterServer.Http.Tests
{
    [Collection(PluginCollection.Name)]
    public class HttpServersTests
    {
        private const string WaiterPin = PluginFixture.WaiterPin;
        private readonly PluginFixture _plugin;

        public HttpServersTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        [Fact]
        public async Task LandingPageAnswersAHandheldAndLinksToTheWebAdminAtTheAddressItUsed()
        {
            // An empty path requests the root of the API base address. The Host header is set so
            // the page can be checked against the address the client used.
            var request = new HttpRequestMessage(HttpMethod.Get, "");
            request.Headers.Host = "10.9.8.7:8105";

            var response = await _plugin.Api.SendAsync(request);
            var page = await response.Content.ReadAsStringAsync();

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Waiter is Working", page);
            Assert.Contains("href=\"http://10.9.8.7:8100/\"", page);
        }

        [Fact]
        public async Task LoginAnswersPaymentRequiredForAKnownPinAndUnauthorizedForAnUnknownOne()
        {
            var known = await _plugin.Api.PostAsync("api/v1/users/login", Login(WaiterPin));
            var unknown = await _plugin.Api.PostAsync("api/v1/users/login", Login("0000"));

            // A known PIN answers 402 and an unknown PIN answers 401, so the two cases are told
            // apart by status code alone.
            Assert.Equal(HttpStatusCode.PaymentRequired, known.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, unknown.StatusCode);
        }

        [Fact]
        public async Task RouteThatNeedsAWaiterAnswersUnauthorizedWithoutOne()
        {
            // Sent without logging in first, so no waiter is attached to the request.
            var response = await _plugin.Api.GetAsync("api/v1/users");

            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public async Task WebAdminSavesTheSettingsFormAndResetWritesTheDefaults()
        {
            var page = await _plugin.Admin.GetStringAsync("settings");
            // Collects each input's name and HTML-decoded value. The pattern only matches tags
            // whose name attribute comes before the value attribute.
            var form = Regex.Matches(page, "<input name=\"(\\w+)\"[^>]*? value=\"([^\"]*)\"")
                .Cast<Match>()
                .ToDictionary(x => x.Groups[1].Value, x => WebUtility.HtmlDecode(x.Groups[2].Value));
            form["Region"] = "de-DE";

            var saved = await _plugin.Admin.PostAsync("settings", new FormUrlEncodedContent(form));
            var savedConfig = File.ReadAllText(_plugin.ConfigFile);
            await _plugin.Admin.PostAsync("settings/reset", new StringContent(string.Empty));
            var resetConfig = File.ReadAllText(_plugin.ConfigFile);

            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            // The expected text has a space after the colon, matching the indented JSON the
            // configuration is written as.
            Assert.Contains("\"Region\": \"de-DE\"", savedConfig);
            // After a reset the file holds the defaults again, so the region set above no longer
            // appears in it.
            Assert.DoesNotContain("de-DE", resetConfig);
        }

        /// <summary>
        /// Uses the shared serializer options so the body's property names match what the server
        /// reads.
        /// </summary>
        private static StringContent Login(string pin) =>
            new(JsonSerializer.Serialize(new LoginUserRequestDto { UserPin = pin }, GlobalJsonSerializerOptions.Options), Encoding.UTF8, "application/json");
    }
}

