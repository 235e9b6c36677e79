using Microsoft.Extensions.DependencyInjection;

// Stands for the two registration helpers of the HTTP side (issue 6) while src/SelfHost is out of
// the build: they register nothing. Delete this file when src/SelfHost is brought in.
namespace WaiterServer.SelfHost.WebApi
{
    internal static class PendingWebApiControllers
    {
        public static IServiceCollection AddWebApiControllers(this IServiceCollection services) => services;
    }
}

namespace WaiterServer.SelfHost.WebAdmin
{
    internal static class PendingWebAdminControllers
    {
        public static IServiceCollection AddWebAdminControllers(this IServiceCollection services) => services;
    }
}
