/*
 * Registers each type in the executing assembly whose direct base type is WebAdminController as a
 * transient service, so each resolution creates a new controller. Only direct subclasses match: a
 * class deriving from another WebAdminController subclass is not registered.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using WaiterServer.SelfHost.WebAdmin.SeedWork;

namespace WaiterServer.SelfHost.WebAdmin
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddWebAdminControllers(this IServiceCollection services)
        {
            var controllers = EnumerateTypes(type => type.BaseType == typeof(WebAdminController));

            foreach (var controller in controllers)
            {
                if (controller.IsClass == false)
                    throw new InvalidOperationException("Controller must be a reference type.");

                services.AddTransient(controller.AsType());
            }

            return services;
        }

        private static IEnumerable<TypeInfo> EnumerateTypes(Func<TypeInfo, bool> predicate)
        {
            // This is the assembly that contains this code, not the assembly that called the
            // extension.
            return Assembly.GetExecutingAssembly().DefinedTypes.Where(predicate);
        }
    }
}
