/*
 * Adds Nancy's RequiresAuthentication check in both constructors, so every route a derived module
 * registers turns away requests without an authenticated user.
 */
namespace WaiterServer.Application.WebApi.Modules
{
    using Application.WebApi.Controllers;
    using Nancy.Security;
    using System;

    public abstract class SecureNancyModule<TController> : PluginNancyModule<TController>
        where TController : PluginController
    {
        public SecureNancyModule(IServiceProvider services)
          : base(services)
        {
            UseAuthentication();
        }

        public SecureNancyModule(IServiceProvider services, string modulePath)
          : base(services, modulePath)
        {
            UseAuthentication();
        }

        public void UseAuthentication()
        {
            this.RequiresAuthentication();
        }
    }
}
