// Stand-in for the Web API OWIN glue (System.Web.Http.Owin: UseWebApi): turns the OWIN environment
// into an HttpRequestMessage, hands it to System.Web.Http's real HttpServer and writes its answer back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            var invoker = new HttpMessageInvoker(new HttpServer(configuration));
            return builder.Use(new Func<AppFunc, AppFunc>(next => env => Invoke(invoker, configuration, env, next)));
        }

        private static async Task Invoke(HttpMessageInvoker invoker, HttpConfiguration configuration, IDictionary<string, object> env, AppFunc next)
        {
            var headers = (IDictionary<string, string[]>)env["owin.RequestHeaders"];
            var uri = new Microsoft.Owin.OwinRequest(env).Uri;

            var request = new HttpRequestMessage(new HttpMethod((string)env["owin.RequestMethod"]), uri)
            {
                Content = new StreamContent((Stream)env["owin.RequestBody"])
            };
            foreach (var header in headers)
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            request.Properties["MS_OwinEnvironment"] = env;
            request.SetRequestContext(new OwinHttpRequestContext(env, request, configuration));

            var response = await invoker.SendAsync(request, (CancellationToken)env["owin.CallCancelled"]);
            // As the real glue does, a request that no route matched goes on down the pipeline.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound && request.Properties.ContainsKey("MS_NoRouteMatched"))
            {
                await next(env);
                return;
            }
            env["owin.ResponseStatusCode"] = (int)response.StatusCode;
            var responseHeaders = (IDictionary<string, string[]>)env["owin.ResponseHeaders"];
            foreach (var header in response.Headers)
                responseHeaders[header.Key] = new List<string>(header.Value).ToArray();
            if (response.Content != null)
            {
                foreach (var header in response.Content.Headers)
                    responseHeaders[header.Key] = new List<string>(header.Value).ToArray();
                await response.Content.CopyToAsync((Stream)env["owin.ResponseBody"]);
            }
        }

        /// <summary>The request's principal is the OWIN request's user (server.User), as set by the middleware before.</summary>
        private sealed class OwinHttpRequestContext : System.Web.Http.Controllers.HttpRequestContext
        {
            private readonly IDictionary<string, object> _env;

            public OwinHttpRequestContext(IDictionary<string, object> env, HttpRequestMessage request, HttpConfiguration configuration)
            {
                _env = env;
                Configuration = configuration;
                Url = new System.Web.Http.Routing.UrlHelper(request);
                // The root is fixed at "/" here, while the Web API OWIN glue takes it from
                // owin.RequestPathBase. IsLocal and IncludeErrorDetail are never set, so they stay
                // false.
                VirtualPathRoot = "/";
            }

            public override System.Security.Principal.IPrincipal Principal
            {
                get => _env.TryGetValue("server.User", out var user) ? (System.Security.Principal.IPrincipal)user : null;
                set => _env["server.User"] = value;
            }
        }
    }
}
