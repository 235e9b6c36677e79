using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Host;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Owin;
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
            RestaurantMenuUsersTests.WriteCopertoConfig(Host.Integration.GetConfigsDirectoryPath()); // issue 7: the cover-charge plug-in is installed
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
