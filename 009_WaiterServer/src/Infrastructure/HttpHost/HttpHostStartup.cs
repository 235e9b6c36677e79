/*
 * Runs a self-hosted Nancy HTTP server as a generic-host background service. The constructor
 * builds the host on a fixed local URI and hands it the application's service provider, so the
 * Nancy bootstrapping can resolve services from it. StartAsync and StopAsync then start and stop
 * that host synchronously and return already completed tasks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WaiterServer.Infrastructure.HttpHost.Nancy.Hosting.Self;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.HttpHost
{
    public class HttpHostStartup : IHostedService
    {
        private static readonly Uri _defaultHostUri = new("http://localhost:8105");


        private readonly ILogger<HttpHostStartup> _logger = LogHost.GetLogger<HttpHostStartup>();
        private readonly NancyHost _host;
        /// <summary>
        /// Builds a new configuration on each read; CreateAutomatically lets the host create the
        /// URL reservation it needs to listen.
        /// </summary>
        private HostConfiguration HostConfiguration =>
            new()
            {
                UrlReservations = { CreateAutomatically = true }
            };

        public HttpHostStartup(IServiceProvider services)
        {
            _host = new NancyHost(_defaultHostUri, services, HostConfiguration);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation($"Starting server on {_defaultHostUri}.");
            _host.Start();
            _logger.LogInformation("Server stated.");

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _host.Stop();
            return Task.CompletedTask;
        }
    }
}
