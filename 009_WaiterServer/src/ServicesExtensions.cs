/*
 * Registers services with the dependency injection container by scanning the types defined in the
 * executing assembly with reflection. Each public method picks types through EnumerateTypes with
 * its own predicate. Hosted service classes become IHostedService singletons. Types carrying a
 * lifetime attribute get that lifetime and an optional service type. Direct PluginController
 * subclasses become scoped services. AddOptions binds configuration sections to option classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using WaiterServer.Application.WebApi.Controllers;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServerShared.Common;

namespace WaiterServer
{
    internal static class ServicesExtensions
    {
        public static IServiceCollection AddHostedServices(this IServiceCollection services)
        {
            // ImplementedInterfaces also lists interfaces inherited from base types, so classes
            // that implement IHostedService indirectly match too.
            bool EnumerateHostedServices(TypeInfo type) =>
                type.IsClass && type.ImplementedInterfaces.Contains(typeof(IHostedService));

            foreach (TypeInfo typeInfo in EnumerateTypes(EnumerateHostedServices))
            {
                // Several registrations under IHostedService are all kept, and the host resolves
                // them as a collection to start each one.
                services.AddSingleton(typeof(IHostedService), typeInfo.AsType());
            }

            return services;
        }

        public static IServiceCollection AddAll<TAttribute>(this IServiceCollection services)
            where TAttribute : ServiceLifeTimeAttribute
        {
            bool EnumerateByAttribute(TypeInfo type) =>
                    type.IsDefined(typeof(TAttribute));

            var types = EnumerateTypes(EnumerateByAttribute);

            foreach (var type in types)
            {
                AddOne<TAttribute>(services, type);
            }

            return services;
        }

        private static void AddOne<TAttribute>(
           IServiceCollection services, TypeInfo type)
           where TAttribute : ServiceLifeTimeAttribute
        {
            // The lifetime comes from the type argument, not the attribute instance:
            // SingletoneAttribute gives Singleton, TransientAttribute gives Transient, and any
            // other subclass throws.
            ServiceLifetime AttributeToLifetime(Type lifeTimeAttribute)
            {
                if (typeof(TAttribute) == typeof(SingletoneAttribute))
                {
                    return ServiceLifetime.Singleton;
                }
                if (typeof(TAttribute) == typeof(TransientAttribute))
                {
                    return ServiceLifetime.Transient;
                }
                throw new ArgumentOutOfRangeException(nameof(TAttribute));
            }

            var serviceLifeTime = AttributeToLifetime(typeof(TAttribute));
            var concreteType = type.AsType();
            // GetCustomAttribute throws if more than one matching attribute is present on the
            // type.
            var attribute = type.GetCustomAttribute<TAttribute>();

            // Without a service type the class is registered as itself, so a class Foo marked
            // Singletone resolves only as Foo.
            if (attribute.ServiceType is null)
            {
                services.Add(new ServiceDescriptor(
                    concreteType, concreteType, serviceLifeTime));

                return;
            }

            // The strict descriptor checks compatibility while it is being constructed, so a
            // mismatch fails at registration rather than at first resolution.
            services.Add(new StrictServiceDescriptor(
                attribute.ServiceType, concreteType, serviceLifeTime));
        }

        private class StrictServiceDescriptor : ServiceDescriptor
        {
            public StrictServiceDescriptor(
                Type serviceType, Type implementationType, ServiceLifetime lifetime)
                : base(serviceType, implementationType, lifetime)
            {
                // Accepts an ordinary assignable type, or an open generic interface definition
                // that the implementation implements in closed form, such as IRepo<> for a class
                // implementing IRepo<Order>.
                if (!serviceType.IsAssignableFrom(implementationType) && !serviceType.IsGenericInterfaceFrom(implementationType))
                {
                    throw new ArgumentException(
                        $"{implementationType} cannot be assinged to type {serviceType}.");
                }
            }
        }

        public static IServiceCollection AddControllers(this IServiceCollection services)
        {
            // BaseType is compared for equality, so only direct subclasses match, and a class
            // deriving from another PluginController subclass is skipped.
            bool HasControllerBase(TypeInfo type) =>
                type.BaseType == typeof(PluginController);

            var requestHandlers = EnumerateTypes(HasControllerBase);

            foreach (var requestHandler in requestHandlers)
            {
                if (!requestHandler.IsClass)
                {
                    throw new InvalidOperationException(
                        "Controller must be a reference type.");
                }

                // Scoped, so each service scope gets its own controller instance.
                services.AddScoped(requestHandler.AsType());
            }

            return services;
        }

        public static IServiceCollection AddOptions(
            this IServiceCollection services, HostBuilderContext hostContext)
        {
            // The whole configuration root binds to WaiterServerConfig, while each loyalty class
            // binds to a nested section, such as Loyalty:CardLoyalty:Advanced for
            // CardAdvancedLoyalty.
            services.Configure<WaiterServerConfig>(hostContext.Configuration);
            services.Configure<CardLoyaltySystem>(
                 hostContext.Configuration.GetSection("Loyalty").GetSection("CardLoyalty"));
            services.Configure<CardAdvancedLoyalty>(
                 hostContext.Configuration.GetSection("Loyalty").GetSection("CardLoyalty").GetSection("Advanced"));
            services.Configure<ExternalLoyaltySystem>(
                 hostContext.Configuration.GetSection("Loyalty").GetSection("ExternalLoyalty"));
            services.Configure<LoyaltyPlantSystem>(
                 hostContext.Configuration.GetSection("Loyalty").GetSection("LoyaltyPlant"));

            return services;
        }

        private static IEnumerable<TypeInfo> EnumerateTypes(
            Func<TypeInfo, bool> predicate)
        {
            // DefinedTypes includes nested and non-public types, such as StrictServiceDescriptor,
            // so every predicate sees them as well.
            return Assembly.GetExecutingAssembly().DefinedTypes.Where(predicate);
        }

        private static bool IsGenericInterfaceFrom(
            this Type serviceType, Type implementationType)
        {
            // Only an open generic interface definition can equal a GetGenericTypeDefinition
            // result, so closed service types never match here.
            return implementationType.GetInterfaces()
                .Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == serviceType);
        }
    }
}
