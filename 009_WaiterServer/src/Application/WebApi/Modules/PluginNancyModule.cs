/*
 * Base for Nancy modules that hand each request to a controller. HandleRequest resolves a fresh
 * controller in a new dependency-injection scope, gives it the module's context and awaits the
 * action. FromBody reads the request body as a DTO.
 */
namespace WaiterServer.Application.WebApi.Modules
{
    using Application.WebApi.Controllers;
    using Arbus.Network.Exceptions;
    using Infrastructure.HttpHost;
    using Microsoft.Extensions.DependencyInjection;
    using Nancy;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public abstract class PluginNancyModule<TController> : NancyModule where TController : PluginController
    {
        private static readonly IReadOnlyList<IBodyDeserializer> _bodyDeserializers = new List<IBodyDeserializer>()
        {
            new JsonBodyDeserializer(),
        };
        protected readonly IServiceProvider _services;

        public PluginNancyModule(IServiceProvider services)
        {
            _services = services;
        }

        public PluginNancyModule(IServiceProvider services, string modulePath) : base(modulePath)
        {
            _services = services;
        }

        protected T FromBody<T>()
        {
            if (Request.Body.Length == 0L)
            {
                throw new BadRequestException("The request body was empty.");
            }

            // JsonBodyDeserializer is the only entry and also the fallback, so every body is read
            // as JSON whatever the Content-Type header says.
            var deserializer = _bodyDeserializers.FirstOrDefault(_ => _.CanDeserialize(Request.Headers.ContentType)) ?? _bodyDeserializers[0];

            return deserializer.Deserialize<T>(Request.Body);
        }

        protected async Task<object> HandleRequest<T>(Func<TController, Task<T>> func)
        {
            using (var requestScope = _services.CreateScope())
            {
                var controller = requestScope.ServiceProvider.GetRequiredService<TController>();
                controller.Context = this.Context;
                
                // Awaiting inside the using keeps scoped services alive until the action finishes;
                // returning the bare task would dispose the scope too early.
                return await func(controller).ConfigureAwait(false);
            }
        }
    }
}
