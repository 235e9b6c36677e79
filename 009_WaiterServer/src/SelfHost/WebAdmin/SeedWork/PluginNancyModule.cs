/*
 * Base class for the admin Nancy modules. A route handler passes a lambda to HandleRequest, which
 * opens a DI scope, resolves the controller from it, attaches the current Nancy context and awaits
 * the lambda. FromBody turns the JSON request body into a typed object.
 */
using Arbus.Network;
using Microsoft.Extensions.DependencyInjection;
using Nancy;
using System;
using System.Threading.Tasks;

namespace WaiterServer.SelfHost.WebAdmin.SeedWork
{
    public abstract class PluginNancyModule<TController> : NancyModule where TController : WebAdminController
    {
        protected readonly IServiceProvider _services;
        protected PluginNancyModule(IServiceProvider services, string modulePath) : base(modulePath)
        {
            _services = services;
        }

        /// <summary>
        /// Uses an empty module path, so routes are mapped from the root.
        /// </summary>
        public PluginNancyModule(IServiceProvider services) : this(services, string.Empty)
        {
        }

        protected T FromBody<T>()
        {
            // An empty body is rejected with an exception before any JSON is parsed.
            if (Request.Body.Length == 0)
            {
                throw new Exception("The request body was empty.");
            }

            return System.Text.Json.JsonSerializer.Deserialize<T>(Request.Body, GlobalJsonSerializerOptions.Options);
        }

        protected async Task<object> HandleRequest<T>(Func<TController, Task<T>> requestHandler)
        {
            // The scope stays open until the handler's task finishes, so scoped services last for
            // the whole request.
            using var requestScope = _services.CreateScope();
            var controller = requestScope.ServiceProvider.GetRequiredService<TController>();

            // This must be set before the handler runs, because the controller's Context getter
            // throws while it is unset.
            controller.Context = Context;
            return await requestHandler(controller).ConfigureAwait(false);
        }
    }
}
