/*
 * Builds the OWIN pipeline for the web admin on port 8100. Requests pass through logging, then
 * exception handling, then static files. Paths under /css are served from the plugin directory's
 * SelfHost/WebAdmin/wwwroot/css. Everything else goes to Nancy, whose bootstrapper receives the
 * host's service provider.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;
using Nancy.Owin;
using Owin;
using System;
using System.IO;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.SelfHost.Infrastructure;
using WaiterServer.SelfHost.Middlewares;

namespace WaiterServer.SelfHost.WebAdmin
{
    public class WebAdminAppStartup : WebAppStartup
    {
        private IServiceProvider _serviceProvider;
        /// <summary>
        /// IndexController writes 8100 as a literal in its link, so changing this constant does not
        /// update that link.
        /// </summary>
        public const int Port = 8100;
        private readonly ILogger<WebAdminAppStartup> _logger;

        public WebAdminAppStartup(IServiceProvider serviceProvider) : base(Port)
        {
            _serviceProvider = serviceProvider;
            _logger = LogHost.GetLogger<WebAdminAppStartup>();
        }

        protected override bool CatchServiceStartExceptions => true;
        protected override ILogger Logger => _logger;

        /// <summary>
        /// Middleware runs in registration order, so logging and exception handling wrap the static
        /// file handler and Nancy.
        /// </summary>
        protected override void ConfigureApp(IAppBuilder app)
        {
            app.Use<LoggerMiddleware>();
            app.Use<ExceptionHandlerMiddleware>();
            // For example, a request for /css/site.css maps to <plugin
            // directory>/SelfHost/WebAdmin/wwwroot/css/site.css.
            app.UseStaticFiles(new StaticFileOptions()
            {
                FileSystem = new PhysicalFileSystem(Path.Combine(PluginInfo.Directory, nameof(SelfHost), nameof(WebAdmin), "wwwroot", "css")),
                RequestPath = new Microsoft.Owin.PathString("/css"),
            });
            app.UseNancy(GetNancyConfiguration());
        }

        private NancyOptions GetNancyConfiguration()
        {
            return new NancyOptions
            {
                Bootstrapper = new NancyBootstrapper(_serviceProvider)
            };
        }
    }
}
