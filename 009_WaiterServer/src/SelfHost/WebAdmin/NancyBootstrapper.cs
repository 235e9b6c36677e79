/*
 * Configures Nancy for the web admin. Assemblies come from PluginAssemblyCatalog, the root path
 * comes from PluginRootPathProvider, and views are located as embedded resources. The constructor
 * registers this assembly's root namespace with ResourceViewLocationProvider before Nancy starts.
 * At startup the host's IServiceProvider is put into Nancy's TinyIoC container so it can be
 * resolved there.
 */
using Nancy;
using Nancy.Bootstrapper;
using Nancy.ViewEngines;
using Owin;
using System;
using System.Reflection;

namespace WaiterServer.SelfHost.WebAdmin
{
    public class NancyBootstrapper : DefaultNancyBootstrapper
    {
        private readonly IServiceProvider _genericHostServices;

        /// <summary>
        /// A new catalog is built on each read, but the assembly list it returns is cached in a
        /// static field.
        /// </summary>
        protected override IAssemblyCatalog AssemblyCatalog => new PluginAssemblyCatalog();
        protected override IRootPathProvider RootPathProvider => new PluginRootPathProvider();

        protected override Func<ITypeCatalog, NancyInternalConfiguration> InternalConfiguration
        {
            get
            {
                return NancyInternalConfiguration.WithOverrides(x =>
                {
                    x.ViewLocationProvider = typeof(ResourceViewLocationProvider);
                });
            }
        }

        public NancyBootstrapper(IServiceProvider services)
        {
            _genericHostServices = services;
            SetRootNamespacesForViews();
        }

        private void SetRootNamespacesForViews()
        {
            var thisAssembly = GetType().Assembly;
            var rootNamespacesForViews = ResourceViewLocationProvider.RootNamespaces;

            // Repeated construction would otherwise call Add with the same assembly key twice,
            // which Add rejects.
            if (!rootNamespacesForViews.ContainsKey(thisAssembly))
                rootNamespacesForViews.Add(GetType().Assembly, $"{nameof(WaiterServer)}.{nameof(SelfHost)}.{nameof(WebAdmin)}");
        }

        protected override void ApplicationStartup(Nancy.TinyIoc.TinyIoCContainer container, IPipelines pipelines)
        {
            base.ApplicationStartup(container, pipelines);
            Nancy.Diagnostics.DiagnosticsHook.Disable(pipelines);
            container.Register(_genericHostServices);
        }

        /// <summary>
        /// The empty body skips whatever the base implementation registers into the container.
        /// Sealed keeps subclasses from putting that back.
        /// </summary>
        protected sealed override void ConfigureApplicationContainer(Nancy.TinyIoc.TinyIoCContainer container)
        {
        }
    }
}
