/*
 * Extension methods that fill the dependency injection container by reflecting over the executing
 * assembly. Concrete IHostedService classes are found by scanning and registered automatically.
 * Types marked with a ServiceLifeTimeAttribute subclass are registered with the matching lifetime,
 * and a declared service type is checked for compatibility as the registration is made. The
 * remaining helpers add the web controllers, bind configuration sections to option classes and let
 * hosted services start and stop in parallel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.SelfHost.WebAdmin;
using WaiterServer.SelfHost.WebApi;

namespace WaiterServer.Infrastructure
{
    static class ServicesExtensions
    {
        /// <summary>
        /// Registers every non-abstract class that implements IHostedService as an extra singleton
        /// under IHostedService, so all of them run when the host starts.
        /// </summary>
        public static IServiceCollection AddHostedServices(this IServiceCollection services)
        {
            var implementedInterfaces = EnumerateTypes(typeInfo => !typeInfo.IsAbstract
                                                                   && typeInfo.IsClass
                                                                   && typeInfo.ImplementedInterfaces.Contains(typeof(IHostedService)));
            foreach (var type in implementedInterfaces)
                services.AddSingleton(typeof(IHostedService), type.AsType());
            return services;
        }

        /// <summary>
        /// Looks only at types carrying TAttribute, so AddAll&lt;SingletonAttribute&gt; and
        /// AddAll&lt;TransientAttribute&gt; need separate calls to cover both lifetimes.
        /// </summary>
        public static IServiceCollection AddAll<TAttribute>(this IServiceCollection services)
            where TAttribute : ServiceLifeTimeAttribute
        {
            var onlyDefinedWithAnotation = EnumerateTypes(type => type.IsDefined(typeof(TAttribute)));
            foreach (var type in onlyDefinedWithAnotation)
                AddOne<TAttribute>(services, type);
            return services;
        }

        /// <summary>
        /// Without a ServiceType in the attribute, the class is registered as itself. With one, it
        /// goes through StrictServiceDescriptor, which throws during registration if the types
        /// don't fit.
        /// </summary>
        private static void AddOne<TAttribute>(IServiceCollection services, TypeInfo type) where TAttribute : ServiceLifeTimeAttribute
        {
            var lifetime = AttributeToLifetime(typeof(TAttribute));
            var implementationType = type.AsType();
            var annotation = type.GetCustomAttribute<TAttribute>();
            var serviceType = annotation.ServiceType;
            if (serviceType == null)
            {
                services.Add(new ServiceDescriptor(implementationType, implementationType, lifetime));
                return;
            }

            services.Add(new StrictServiceDescriptor(serviceType, implementationType, lifetime));


            // Maps TAttribute to a lifetime; any ServiceLifeTimeAttribute subclass other than
            // Singleton or Transient throws ArgumentOutOfRangeException.
            ServiceLifetime AttributeToLifetime(Type lifeTimeAttribute)
            {
                if (typeof(TAttribute) == typeof(SingletonAttribute))
                    return ServiceLifetime.Singleton;
                if (typeof(TAttribute) == typeof(TransientAttribute))
                    return ServiceLifetime.Transient;
                throw new ArgumentOutOfRangeException(nameof(TAttribute));
            }
        }
        public static IServiceCollection AddControllers(this IServiceCollection services)
        {
            return services
                .AddWebApiControllers()
                .AddWebAdminControllers();
        }
        /// <summary>
        /// Binds WaiterServerConfig to the whole configuration root, and each loyalty option class
        /// to its own nested section, such as Loyalty:CardLoyalty:Advanced for CardAdvancedLoyalty.
        /// </summary>
        public static IServiceCollection AddOptions(this IServiceCollection services, HostBuilderContext hostContext)
        {
            services.Configure<WaiterServerConfig>(hostContext.Configuration);

            services.Configure<CardLoyaltySystem>(hostContext.Configuration
                .GetSection("Loyalty")
                .GetSection("CardLoyalty"));
            services.Configure<CardAdvancedLoyalty>(hostContext.Configuration
                .GetSection("Loyalty")
                .GetSection("CardLoyalty")
                .GetSection("Advanced"));

            services.Configure<ExternalLoyaltyConfiguration>(hostContext.Configuration
                .GetSection("Loyalty")
                .GetSection("ExternalLoyalty"));

            services.Configure<LoyaltyPlantSystem>(hostContext.Configuration
                .GetSection("Loyalty")
                .GetSection("LoyaltyPlant"));
            return services;
        }

        private static IEnumerable<TypeInfo> EnumerateTypes(Func<TypeInfo, bool> predicate)
        {
            return Assembly.GetExecutingAssembly().DefinedTypes.Where(predicate);
        }

        /// <summary>
        /// Checks compatibility when the descriptor is built, so a wrong ServiceType fails while
        /// services are being added rather than when the service is resolved.
        /// </summary>
        private class StrictServiceDescriptor : ServiceDescriptor
        {
            public StrictServiceDescriptor(Type serviceType, Type implementationType, ServiceLifetime lifetime) : base(serviceType, implementationType, lifetime)
            {
                if (!serviceType.IsAssignableFrom(implementationType)
                    && !IsGenericInterfaceFrom(serviceType, implementationType))
                    throw new ArgumentException($"{implementationType} cannot be assigned to type {serviceType}.");
            }
        }

        /// <summary>
        /// Handles open generic service types, which IsAssignableFrom rejects: with IRepo&lt;&gt;
        /// as the service, a class implementing IRepo&lt;Order&gt; passes because that interface's
        /// generic definition equals IRepo&lt;&gt;.
        /// </summary>
        private static bool IsGenericInterfaceFrom(this Type serviceType, Type implementationType)
        {
            return implementationType.GetInterfaces()
                .Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == serviceType);
        }

        /// <summary>
        /// With both flags set, hosted services no longer start one after another in registration
        /// order, so no startup service can count on another having finished first.
        /// </summary>
        public static IServiceCollection EnableConcurrentHostedServices(this IServiceCollection services)
        {
            services.Configure<HostOptions>(options =>
            {
                options.ServicesStartConcurrently = true;
                options.ServicesStopConcurrently = true;
            });
            return services;
        }
    }
}
