using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Arbus.Network;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Host;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Owin;
using WaiterServer.Infrastructure.Orders;
using WaiterServer.Infrastructure.Users;
using WaiterServer.SelfHost.Infrastructure;
using WaiterServer.SelfHost.WebApi;
using WaiterServer.SelfHost.WebApi.Middlewares.Security;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WaiterServer.Http.Tests
{
    /// <summary>
    /// Tests that need the running plug-in take [Collection(PluginCollection.Name)]: one plug-in per
    /// process (the front's context and the plug-in's host are static, its ports fixed).
    /// </summary>
    [CollectionDefinition(Name)]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
        public const string Name = "WaiterServer plug-in";
    }

    /// <summary>
    /// The real plug-in, fully wired, started by the in-memory host as the front starts it (the other
    /// plug-ins it calls installed), with the front's data in a temporary directory; its Web API (8105) and web admin (8100) listen on
    /// loopback; the waiter with <see cref="WaiterPin"/> has an open session.
    /// </summary>
    public sealed class PluginFixture : IDisposable
    {
        /// <summary>The pin of the waiter that the fixture logs in on the front.</summary>
        public const string WaiterPin = "3333";

        private readonly Func<IDictionary<string, object>, Task> _webApi;

        public PluginFixture()
        {
            Host = InMemoryHost.Install(rootDirectory: RootDirectory);
            Host.InstallOtherPlugins();
            Host.Integration.PluginName = "WaiterServer";
            RestaurantMenuUsersTests.WriteCopertoConfig(Host.Integration.GetConfigsDirectoryPath()); // the cover-charge plug-in is installed
            Plugin = new WaiterServerPlugin();

            // The same OWIN pipeline that the plug-in's Web API server runs, to be called in process.
            var webApiStartup = Program.Services.GetServices<IHostedService>().OfType<WebApiAppStartup>().Single();
            var app = new AppBuilder();
            typeof(WebAppStartup).GetMethod("ConfigureApp", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(webApiStartup, new object[] { app });
            _webApi = app.Build();

            // The waiter opens a session on the front; the plug-in's user repository follows the
            // host's notification.
            Host.Login(WaiterPin);
            var waiterId = Host.Users.Single(x => x.Pin == WaiterPin).Id;
            var users = Program.Services.GetRequiredService<IUserRepository>();
            SpinWait.SpinUntil(() => users.Get(waiterId)?.IsSessionOpen == true, TimeSpan.FromSeconds(5));
        }

        public string RootDirectory { get; } = Path.Combine(Path.GetTempPath(), "waiterserver-tests-" + Guid.NewGuid().ToString("N"));
        public InMemoryHost Host { get; }
        public WaiterServerPlugin Plugin { get; }
        public HttpClient Api { get; } = new HttpClient { BaseAddress = new Uri("http://localhost:8105/") };
        public HttpClient Admin { get; } = new HttpClient { BaseAddress = new Uri("http://localhost:8100/") };
        public string ConfigFile => Path.Combine(Host.Integration.GetConfigsDirectoryPath(), "WaiterServerConfig.json");

        /// <summary>
        /// Writes the plug-in's settings file in one step (the plug-in reloads it when it changes, and must
        /// not read it half written) and has the plug-in read it again.
        /// </summary>
        public void WriteConfig(string json)
        {
            File.WriteAllText(ConfigFile + ".new", json);
            File.Replace(ConfigFile + ".new", ConfigFile, null);
            ((Microsoft.Extensions.Configuration.IConfigurationRoot)Program.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()).Reload();
        }

        /// <summary>
        /// Sends a request through the plug-in's OWIN and Web API pipeline with the principal of the
        /// user with this pin already on it, as the authentication middleware puts it for a licensed
        /// waiter: the licence stand-in refuses every slot, so no request over the network gets one.
        /// </summary>
        public async Task<(int Status, string Body)> SendAsWaiter(string method, string pathAndQuery, string pin, string? jsonBody = null)
        {
            var user = Host.Users.Single(x => x.Pin == pin);
            var pluginUser = Program.Services.GetRequiredService<IUserRepository>().Get(user.Id);
            var path = pathAndQuery.Split(new[] { '?' }, 2);
            var responseBody = new MemoryStream();
            var env = new Dictionary<string, object>
            {
                ["owin.RequestMethod"] = method,
                ["owin.RequestScheme"] = "http",
                ["owin.RequestPathBase"] = string.Empty,
                ["owin.RequestPath"] = path[0],
                ["owin.RequestQueryString"] = path.Length > 1 ? path[1] : string.Empty,
                ["owin.RequestHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Host"] = new[] { "localhost:8105" },
                    ["Content-Type"] = new[] { "application/json" },
                    ["WaiterId"] = new[] { user.Id.ToString() }
                },
                ["owin.RequestBody"] = new MemoryStream(Encoding.UTF8.GetBytes(jsonBody ?? string.Empty)),
                ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
                ["owin.ResponseBody"] = responseBody,
                ["owin.CallCancelled"] = CancellationToken.None,
                ["server.User"] = new FrontUserPrincipal(pin, pluginUser, PluginContext.Operations)
            };
            await _webApi(env);
            var status = env.TryGetValue("owin.ResponseStatusCode", out var code) ? (int)code : 200;
            return (status, Encoding.UTF8.GetString(responseBody.ToArray()));
        }

        /// <summary>The id of an entity of the front's data (frontdata.json) by its last digits, e.g. G("3101") for table 1.</summary>
        public static Guid G(string tail) => Guid.Parse("6b1f0a52-3c1e-4d55-9f0e-2f6a1c0d" + tail.PadLeft(4, '0'));

        /// <summary>Sends the request (the body as JSON) as the user with this pin, checks the status and answers the body.</summary>
        public async Task<string> Call(string method, string path, object body = null, int expected = 200, string pin = WaiterPin)
        {
            var (status, text) = await SendAsWaiter(method, path, pin, body == null ? null : JsonSerializer.Serialize(body, GlobalJsonSerializerOptions.Options));
            Assert.True(status == expected, $"{method} {path}: {status} {text}");
            return text;
        }

        /// <summary><see cref="Call"/> with the answer read as JSON (default when it is empty).</summary>
        public async Task<JsonElement> CallJson(string method, string path, object body = null, int expected = 200)
        {
            var text = await Call(method, path, body, expected);
            return string.IsNullOrEmpty(text) ? default : JsonDocument.Parse(text).RootElement.Clone();
        }

        /// <summary>The cashier opens an order on the table with the products (by number); the plug-in's order repository follows.</summary>
        public IOrder NewOrder(int table, params string[] products)
        {
            if (Host.CafeSession == null)
                Host.OpenCafeSession();
            var order = Host.CreateOrder(table);
            foreach (var product in products)
                order = Host.AddProduct(order.Number, product, 1);
            var orders = Program.Services.GetRequiredService<IOrderRepository>();
            SpinWait.SpinUntil(() => orders.TryGet(order.Id)?.FrontOrder.Items.Count == products.Length, TimeSpan.FromSeconds(5));
            return order;
        }

        public void Dispose()
        {
            Plugin.Dispose();
            Api.Dispose();
            Admin.Dispose();
            try
            {
                Directory.Delete(RootDirectory, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
