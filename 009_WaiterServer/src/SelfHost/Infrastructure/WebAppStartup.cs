using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Owin.Hosting;
using Owin;

namespace WaiterServer.SelfHost.Infrastructure
{
    /// <summary>
    /// Hosted service that serves one OWIN app on its port while the plug-in runs.
    /// </summary>
    public abstract class WebAppStartup : IHostedService
    {
        private readonly int _port;
        private IDisposable? _webApp;

        protected WebAppStartup(int port)
        {
            _port = port;
        }

        protected abstract ILogger Logger { get; }

        /// <summary>
        /// When true a failure to start is logged and the plug-in goes on without this server.
        /// </summary>
        protected virtual bool CatchServiceStartExceptions => false;

        protected abstract void ConfigureApp(IAppBuilder app);

        /// <summary>
        /// Listens on all of the machine's addresses, so the waiters' handhelds reach it.
        /// </summary>
        protected virtual void StartWebApp()
        {
            _webApp = WebApp.Start($"http://+:{_port}/", ConfigureApp);
            Logger.LogInformation("Web app is listening on port {Port}", _port);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                StartWebApp();
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Web app on port {Port} failed to start", _port);
                if (!CatchServiceStartExceptions)
                    throw;
            }

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _webApp?.Dispose();
            _webApp = null;
            Logger.LogInformation("Web app on port {Port} stopped", _port);
            return Task.CompletedTask;
        }
    }
}
