/*
 * Replaces the 404 response with the controller's not-found response, which names the requested
 * path. It does this only for clients whose User-Agent contains "Waiter", and the match is
 * case-sensitive: "Waiter/2.1" qualifies, while other agents are left to other handlers.
 */
using Nancy;
using Nancy.ErrorHandling;
using WaiterServer.Application.WebApi.Controllers;

namespace WaiterServer.Infrastructure.HttpHost
{
    public class NotFoundStatusCodeHandler : IStatusCodeHandler
    {
        private const string _appName = "Waiter";
        
        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            return context.Request.Headers.UserAgent.Contains(_appName)
                   && statusCode == HttpStatusCode.NotFound;
        }

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            context.Response = PluginController.NotFound("404 - Not Found",
                "The resource you have requested cannot be found",
                context.Request.Path);
        }
    }
}
