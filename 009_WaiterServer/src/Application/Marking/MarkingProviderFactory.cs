/*
 * Registers a transient marking provider built by CreateMarkingProvider, which runs again on every
 * resolution.
 */
using Microsoft.Extensions.DependencyInjection;

namespace WaiterServer.Application.Marking
{
    public static partial class MarkingProviderFactory
    {
        public static IServiceCollection AddMarkingProvider(this IServiceCollection services)
        {
            return services.AddTransient(CreateMarkingProvider);
        }
    }
}
