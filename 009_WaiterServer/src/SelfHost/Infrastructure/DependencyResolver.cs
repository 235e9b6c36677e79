/*
 * Adapts the Microsoft.Extensions.DependencyInjection provider to Web API. The root resolver
 * answers from the root provider, and each BeginScope wraps a new service scope. When Web API
 * disposes that scope at the end of a request, the scope's services are disposed with it.
 */
using System;
using System.Collections.Generic;
using System.Web.Http.Dependencies;
using Microsoft.Extensions.DependencyInjection;

namespace WaiterServer.SelfHost.Infrastructure
{
    /// <summary>
    /// Lets Web API build controllers from the plug-in's services; each request gets its own scope.
    /// </summary>
    public class DependencyResolver : IDependencyResolver
    {
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Null for the root resolver, so disposing the root disposes nothing; the root provider
        /// belongs to the host.
        /// </summary>
        private readonly IServiceScope? _scope;

        public DependencyResolver(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        private DependencyResolver(IServiceScope scope) : this(scope.ServiceProvider)
        {
            _scope = scope;
        }

        public IDependencyScope BeginScope() => new DependencyResolver(_serviceProvider.CreateScope());

        public object? GetService(Type serviceType) => _serviceProvider.GetService(serviceType);

        public IEnumerable<object> GetServices(Type serviceType) => _serviceProvider.GetServices(serviceType);

        public void Dispose() => _scope?.Dispose();
    }
}
