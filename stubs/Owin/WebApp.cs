// Stand-in for Microsoft.Owin.Hosting (WebApp.Start): serves an OWIN pipeline on HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>Calls TStartup's Configuration(IAppBuilder) and serves the result on url.</summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var startup = Activator.CreateInstance(typeof(TStartup));
            var configuration = typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) })
                ?? throw new MissingMethodException(typeof(TStartup).FullName, "Configuration");
            return Start(url, app => configuration.Invoke(startup, new object[] { app }));
        }

        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var builder = new AppBuilder();
            startup(builder);
            return new ListenerServer(url, builder.Build());
        }

        private sealed class ListenerServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly Func<IDictionary<string, object>, Task> _app;
            /// <summary>
            /// One token serves every request and is cancelled only by Dispose. Microsoft.Owin's
            /// HttpListener host gives each request its own token, cancelled when the client
            /// disconnects.
            /// </summary>
            private readonly CancellationTokenSource _cts = new CancellationTokenSource();

            public ListenerServer(string url, Func<IDictionary<string, object>, Task> app)
            {
                _app = app;
                _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
                _listener.Start();
                Task.Run(Loop);
            }

            private async Task Loop()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }

                    _ = Task.Run(() => Handle(context));
                }
            }

            private async Task Handle(HttpListenerContext context)
            {
                var request = context.Request;
                var response = context.Response;
                var responseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                // Unlike Microsoft.Owin's HttpListener host, the path base here is always empty,
                // so a path in url stays in owin.RequestPath. The keys owin.Version and
                // owin.RequestProtocol, which OWIN requires, are not set.
                var env = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["owin.RequestMethod"] = request.HttpMethod,
                    ["owin.RequestScheme"] = request.Url.Scheme,
                    ["owin.RequestPathBase"] = string.Empty,
                    ["owin.RequestPath"] = request.Url.AbsolutePath,
                    ["owin.RequestQueryString"] = request.Url.Query.TrimStart('?'),
                    ["owin.RequestHeaders"] = request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers.GetValues(k), StringComparer.OrdinalIgnoreCase),
                    ["owin.RequestBody"] = request.InputStream,
                    ["owin.ResponseHeaders"] = responseHeaders,
                    ["owin.ResponseBody"] = new MemoryStream(),
                    ["owin.CallCancelled"] = _cts.Token,
                    ["server.RemoteIpAddress"] = request.RemoteEndPoint?.Address.ToString(),
                };

                try
                {
                    await _app(env);
                    response.StatusCode = env.TryGetValue("owin.ResponseStatusCode", out var code) ? (int)code : 200;
                }
                catch (Exception)
                {
                    response.StatusCode = 500;
                }

                foreach (var header in responseHeaders)
                {
                    if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        response.ContentType = string.Join(", ", header.Value);
                    else
                        response.Headers[header.Key] = string.Join(", ", header.Value);
                }

                // Microsoft.Owin's host streams the body as it is written. Here status, headers
                // and body go out only after the app finishes, with Content-Length set to the
                // buffered length.
                var body = ((MemoryStream)env["owin.ResponseBody"]).ToArray();
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body, 0, body.Length);
                response.Close();
            }

            public void Dispose()
            {
                _cts.Cancel();
                _listener.Stop();
                _listener.Close();
            }
        }
    }
}
