// Stand-in for Microsoft.AspNet.SignalR's HubDispatcher and the OWIN MapSignalR extension. It runs a
// hub's connection lifecycle and nothing more: GET {path}/connect, /reconnect and /abort with
// connectionToken and connectionData ([{"name":"<hub>"}]) create the named hubs and call their
// OnConnected, OnReconnected or OnDisconnected with the request's headers. No transport is kept open:
// what hubs would send to clients goes to the trace log (see GlobalHost).
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    public class HubDispatcher
    {
        public virtual async Task ProcessRequest(IDictionary<string, object> environment)
        {
            var request = new OwinRequest(environment);
            var query = ParseQuery((string)environment["owin.RequestQueryString"]);
            // SignalR's connection token is protected data carrying the connection id and user,
            // and a request without one is refused. Here the token itself is the id, and a missing
            // one gets a new GUID.
            var connectionId = query.TryGetValue("connectionToken", out var token) ? token : Guid.NewGuid().ToString();
            var hubs = query.TryGetValue("connectionData", out var data)
                ? JArray.Parse(data).Select(x => (string)x["name"]).ToArray()
                : Array.Empty<string>();

            // Only the last path segment picks the action, whatever the method. Negotiate, start
            // and the transports' other requests, which SignalR serves, get a 400 with no body
            // here.
            switch (((string)environment["owin.RequestPath"]).TrimEnd('/').Split('/').Last())
            {
                case "connect":
                    await OnConnected(request, connectionId, hubs);
                    break;
                case "reconnect":
                    await OnReconnected(request, connectionId, hubs);
                    break;
                case "abort":
                    await OnDisconnected(request, connectionId, hubs, true);
                    break;
                default:
                    environment["owin.ResponseStatusCode"] = (int)HttpStatusCode.BadRequest;
                    return;
            }

            var body = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { ConnectionId = connectionId }));
            ((IDictionary<string, string[]>)environment["owin.ResponseHeaders"])["Content-Type"] = new[] { "application/json" };
            environment["owin.ResponseStatusCode"] = 200;
            await ((Stream)environment["owin.ResponseBody"]).WriteAsync(body, 0, body.Length);
        }

        protected virtual Task OnConnected(IRequest request, string connectionId, IReadOnlyList<string> hubs) =>
            ForEachHub(request, connectionId, hubs, hub => hub.OnConnected());

        protected virtual Task OnReconnected(IRequest request, string connectionId, IReadOnlyList<string> hubs) =>
            ForEachHub(request, connectionId, hubs, hub => hub.OnReconnected());

        protected virtual Task OnDisconnected(IRequest request, string connectionId, IReadOnlyList<string> hubs, bool stopCalled) =>
            ForEachHub(request, connectionId, hubs, hub => hub.OnDisconnected(stopCalled));

        private static async Task ForEachHub(IRequest request, string connectionId, IEnumerable<string> hubNames, Func<Hub, Task> action)
        {
            foreach (var hubName in hubNames)
            {
                var hubType = FindHubType(hubName) ?? throw new InvalidOperationException($"'{hubName}' Hub could not be resolved.");
                using var hub = (Hub)(GlobalHost.DependencyResolver.GetService(hubType) ?? Activator.CreateInstance(hubType));
                hub.Context = new HubCallerContext(request, connectionId);
                hub.Groups = new GroupManager(hubType.Name);
                await action(hub);
            }
        }

        /// <summary>
        /// SignalR finds hubs through its hub manager and names them by a HubName attribute where
        /// one is set. Here the first concrete Hub subclass in a loaded assembly whose class name
        /// matches, ignoring case, is used.
        /// </summary>
        private static Type FindHubType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Where(x => !x.IsDynamic)
                .SelectMany(x => { try { return x.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(x => !x.IsAbstract && typeof(Hub).IsAssignableFrom(x) && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

        private static Dictionary<string, string> ParseQuery(string query) =>
            query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Split(new[] { '=' }, 2))
                .ToDictionary(x => Uri.UnescapeDataString(x[0]), x => x.Length > 1 ? Uri.UnescapeDataString(x[1].Replace('+', ' ')) : string.Empty);

        private sealed class OwinRequest : IRequest, INameValueCollection
        {
            private readonly IDictionary<string, string[]> _headers;

            public OwinRequest(IDictionary<string, object> environment)
            {
                _headers = (IDictionary<string, string[]>)environment["owin.RequestHeaders"];
            }

            public INameValueCollection Headers => this;

            public string this[string key] => _headers.TryGetValue(key, out var values) ? string.Join(",", values) : null;
        }
    }
}

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class OwinExtensions
    {
        /// <summary>Requests under path go to a new TDispatcher; the rest go on down the pipeline.</summary>
        public static IAppBuilder MapSignalR<TDispatcher>(this IAppBuilder builder, string path)
            where TDispatcher : Microsoft.AspNet.SignalR.HubDispatcher, new()
        {
            return builder.Use(new Func<AppFunc, AppFunc>(next => env =>
            {
                var requestPath = (string)env["owin.RequestPath"];
                return requestPath.Equals(path, StringComparison.OrdinalIgnoreCase) || requestPath.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)
                    ? new TDispatcher().ProcessRequest(env)
                    : next(env);
            }));
        }
    }
}
