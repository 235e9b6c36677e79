/*
 * Configures and starts the self-hosted OWIN app on port 8105, setting a firewall rule for that
 * port before starting. Each request passes the logging, tracing, exception-handling and
 * authentication middleware in that order, then reaches Web API or the SignalR endpoint at
 * /signalr. Web API uses attribute routes, a single System.Text.Json formatter, a dependency
 * resolver over the injected provider, the global exception handler and logger, and the parameter
 * validation filter.
 */
using System;
using System.Linq;
using System.Web.Http;
using System.Web.Http.ExceptionHandling;
using Microsoft.AspNet.SignalR;
using Microsoft.Extensions.Logging;
using Owin;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.SelfHost.Infrastructure;
using WaiterServer.SelfHost.Infrastructure.RouteConstraintResolvers;
using WaiterServer.SelfHost.Middlewares;
using WaiterServer.SelfHost.WebApi.ErrorHandling;
using WaiterServer.SelfHost.WebApi.Filters;
using WaiterServer.SelfHost.WebApi.Formatters;
using WaiterServer.SelfHost.WebApi.Middlewares;
using WaiterServer.SelfHost.WebApi.Middlewares.Security;
using WaiterServer.SelfHost.WebApi.SignalR;
using HttpConfigurationExtensions = System.Web.Http.HttpConfigurationExtensions;

namespace WaiterServer.SelfHost.WebApi
{
    public class WebApiAppStartup : WebAppStartup
    {
        private readonly IServiceProvider _serviceProvider;

        // ReSharper disable once InconsistentNaming
        private const int _port = 8105;

        // ReSharper disable once InconsistentNaming
        private const string _firewallRuleName = "WaiterServer Web API";

        private readonly ILogger<WebApiAppStartup> _logger;

        public WebApiAppStartup(IServiceProvider serviceProvider) : base(_port)
        {
            this._serviceProvider = serviceProvider;

            _logger = LogHost.GetLogger<WebApiAppStartup>();
        }

        protected override ILogger Logger => _logger;

        protected override void StartWebApp()
        {
            NetSh.ConfigureFirewallRule(_firewallRuleName, _port);
            base.StartWebApp();
        }

        protected override void ConfigureApp(IAppBuilder app)
        {
            var webApiConfiguration = GetWebApiConfiguration();

            // Authentication runs before Web API and SignalR so that Request.User is set when they
            // execute.
            app.Use<LoggerMiddleware>();
            app.Use<RequestsExecutionTimeTracingMiddleware>(webApiConfiguration.Routes);
            app.Use<ExceptionHandlerMiddleware>();
            app.Use<AuthenticationMiddleware>();

            app.UseWebApi(webApiConfiguration);
            app.MapSignalR<HubDispatcherWithLogging>("/signalr");
        }

        private HttpConfiguration GetWebApiConfiguration()
        {
            var config = new HttpConfiguration();

            HttpConfigurationExtensions.MapHttpAttributeRoutes(config);

            ConfigureFormatters(config);

            config.DependencyResolver = new DependencyResolver(_serviceProvider);

            // Replacing the defaults makes unhandled action exceptions come back as ProblemDetails
            // responses.
            config.Services.Replace(typeof(IExceptionHandler), new GlobalExceptionHandler());
            config.Services.Replace(typeof(IExceptionLogger), new GlobalExceptionLogger());

            // The user ID provider is registered on SignalR's global resolver, not on this Web API
            // configuration.
            GlobalHost.DependencyResolver.Register(typeof(IUserIdProvider), () => new UserIdProvider());

            config.Filters.Add(new ActionParametersValidationFilter());

            // Initializing here builds the attribute routes, so the route collection handed to the
            // tracing middleware is filled before any request arrives.
            config.EnsureInitialized();

            return config;
        }

        private static void ConfigureFormatters(HttpConfiguration config)
        {
            // remove default formatters
            foreach (var formatter in config.Formatters.ToList())
            {
                // ToList takes a copy first, so removing items does not change the collection
                // being iterated.
                config.Formatters.Remove(formatter);
            }

            config.Formatters.Add(new SystemTextJsonFormatter());
        }
    }
}
