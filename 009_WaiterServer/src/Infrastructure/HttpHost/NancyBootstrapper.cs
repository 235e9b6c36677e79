/*
 * Configures Nancy for this server. It registers every Nancy module found except the diagnostics
 * one, limits serialization to the project's JSON serializer, and limits response processing to
 * JSON and views. It serves the CSS and JS folders as static content and wires the request
 * pipeline items. Those items are resolved from the generic host's service provider given to the
 * constructor, and that provider is also registered in Nancy's container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.Diagnostics;
using Nancy.Responses.Negotiation;
using Nancy.TinyIoc;
using Nancy.ViewEngines;
using WaiterServer.Infrastructure.HttpHost.PipelineItems;

namespace WaiterServer.Infrastructure.HttpHost;

public class NancyBootstrapper : DefaultNancyBootstrapper
{
    private readonly IServiceProvider _genericHostServices;
    protected override IEnumerable<ModuleRegistration> Modules => 
        AppDomainAssemblyTypeScanner.TypesOf<INancyModule>(ScanMode.All)
        .NotOfType<DiagnosticModule>()
        .Select(t => new ModuleRegistration(t));

    /// <summary>
    /// Replaces the default lists, so only these serializers and processors take part in content
    /// negotiation.
    /// </summary>
    protected override NancyInternalConfiguration InternalConfiguration
    {
        get
        {
            var configuration = base.InternalConfiguration;
            configuration.ViewLocationProvider = typeof(ResourceViewLocationProvider);
            configuration.Serializers = new List<Type>(1)
            {
                typeof(NancyJsonSerializer)
            };
            configuration.ResponseProcessors = new List<Type>(2)
            {
                typeof(JsonProcessor),
                typeof(ViewProcessor)
            };


            return configuration;
        }
    }

    /// <summary>
    /// Left empty, so none of the base class's container registrations run; sealed so no subclass
    /// can add any.
    /// </summary>
    protected sealed override void ConfigureApplicationContainer(TinyIoCContainer container)
    {
    }

    public NancyBootstrapper(IServiceProvider services)
    {
        _genericHostServices = services;
        
        // Maps this assembly to its view root namespace, so embedded view resources are found
        // under it.
        ResourceViewLocationProvider.RootNamespaces.Add(GetType().Assembly, "WaiterServer.Ui.Web");
    }

    protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
    {
        base.ApplicationStartup(container, pipelines);


        StaticConfiguration.DisableErrorTraces = false;
        StaticConfiguration.EnableRequestTracing = true;
        DiagnosticsHook.Disable(pipelines);

        container.Register(_genericHostServices);
        
        // The logger goes to the start of the pipeline, so the correlation ID is set before any
        // other item runs. ProblemDetailsPipelineItem can then log that ID when a later step
        // fails.
        pipelines.BeforeRequest.AddItemToStartOfPipeline(_genericHostServices.GetRequiredService<BeforeRequestLoggerPipelineItem>());
        pipelines.BeforeRequest.AddItemToEndOfPipeline(_genericHostServices.GetRequiredService<CurrentUserPipelineItem>());

        pipelines.AfterRequest.AddItemToEndOfPipeline(_genericHostServices.GetRequiredService<AfterRequestLoggerPipelineItem>());

        pipelines.OnError.AddItemToEndOfPipeline(_genericHostServices.GetRequiredService<ProblemDetailsPipelineItem>());
    }
    
    protected override void ConfigureConventions(NancyConventions nancyConventions)
    {
        nancyConventions.StaticContentsConventions.AddDirectory("css", @"Ui/Web/wwwroot/css");
        nancyConventions.StaticContentsConventions.AddDirectory("js", @"Ui/Web/wwwroot/js");
    }
}
