using System.Linq;
using System.Reflection;
using System.Web.Http;
using Microsoft.Extensions.DependencyInjection;

namespace WaiterServer.SelfHost.WebApi
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers every Web API controller of this assembly as transient, so that the
        /// DependencyResolver builds a new one with its services for each request.
        /// </summary>
        public static IServiceCollection AddWebApiControllers(this IServiceCollection services)
        {
            var controllers = Assembly.GetExecutingAssembly().DefinedTypes
                .Where(type => type.IsClass && !type.IsAbstract && typeof(ApiController).IsAssignableFrom(type));

            foreach (var controller in controllers)
                services.AddTransient(controller.AsType());

            return services;
        }
    }
}
