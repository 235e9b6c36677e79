/*
 * When FeatureFlags.RequestsTracingEnabled is set, this OWIN middleware wraps the rest of the
 * pipeline in a Sentry transaction named after the matched attribute route template. Otherwise it
 * only forwards the request.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Routing;
using Microsoft.Owin;
using WaiterServer.Application;
using Sentry;
using IOwinContext = Microsoft.Owin.IOwinContext;
using OwinMiddleware = Microsoft.Owin.OwinMiddleware;

namespace WaiterServer.SelfHost.WebApi.Middlewares
{
    public class RequestsExecutionTimeTracingMiddleware : OwinMiddleware
    {
        /// <summary>
        /// This is the route collection of the Web API configuration, so matching here follows the
        /// same routes.
        /// </summary>
        private readonly HttpRouteCollection routes;
        private const string HttpRouteDataKey = "MS_SubRoutes";

        public RequestsExecutionTimeTracingMiddleware(OwinMiddleware next, HttpRouteCollection routes) : base(next)
        {
            this.routes = routes;
        }

        public override async Task Invoke(IOwinContext context)
        {
            if (!FeatureFlags.RequestsTracingEnabled)
            {
                await Next.Invoke(context);
                return;
            }

            // GetRouteData needs an HttpRequestMessage, so a temporary one is built from the OWIN
            // method and URI.
            var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), context.Request.Uri);
            ITransactionTracer? transaction = null;

            try
            {
                // Attribute routes sit under the MS_SubRoutes value, and the first sub-route's
                // template becomes the transaction name, such as api/orders/{id}. An unmatched
                // path gives an empty name.
                var routeTemplate = ((routes.GetRouteData(request)?.Values as HttpRouteValueDictionary)?[HttpRouteDataKey] as IHttpRouteData[])?[0].Route.RouteTemplate ?? string.Empty;

                transaction = SentrySdk.StartTransaction("Plugin request", routeTemplate);

                await Next.Invoke(context);

                // Finish is reached only when the downstream pipeline returns without throwing.
                transaction?.Finish();
            }
            finally
            {
                // The temporary request is disposed whatever the outcome.
                request?.Dispose();
            }
        }
    }
}
