/*
 * Publishes the current WaiterServerConfig to MediatR subscribers at three points: once at service
 * start, after each configuration reload whose file content really changed, and again every day
 * shortly after local midnight. StartAsync registers the reload callback through
 * ChangeToken.OnChange, and that callback publishes synchronously. The callback compares a SHA-1
 * hash of the JSON config file with _configFileHash, the only mutable state. Every publish binds
 * the whole IConfiguration afresh, so handlers see the values as they are at that moment.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using MediatR;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.ConfigJson {
    public sealed class ConfigurationWorker : BackgroundService {
        private readonly IMediator _mediator;
        private readonly IConfiguration _configuration;
        private readonly ILogger<ConfigurationWorker> _logger;
        /// <summary>
        /// Hash of the config file content last published by a reload. Its 20 bytes match the SHA-1
        /// digest length, so the first comparison is between equal-length arrays.
        /// </summary>
        private byte[] _configFileHash;

        public ConfigurationWorker(IConfiguration configuration, IMediator mediator) {
            _mediator = mediator;
            _configuration = configuration;
            _logger = LogHost.GetLogger<ConfigurationWorker>();
            _configFileHash = new byte[20];
        }

        public override Task StartAsync(CancellationToken cancellationToken) {
            ChangeToken.OnChange(_configuration.GetReloadToken, OnConfigurationChanged);
            return base.StartAsync(cancellationToken);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
            try {
                while (!stoppingToken.IsCancellationRequested) {
                    await PublishConfigurationReloadedNotification().ConfigureAwait(false);

                    // At midnight, restart the countdown
                    var now = DateTime.Now;
                    // Waits until the next local midnight. For example, at 23:00 the delay is one
                    // hour. Stopping surfaces here as a TaskCanceledException, which the filtered
                    // catch swallows.
                    await Task.Delay(now.Date.AddDays(1) - now, stoppingToken).ConfigureAwait(false);

                    // Because for some reason Brarovo removes config changes made at midnight if we update this file
                    // before Brarovo does cleanup, we wait for Brarovo
                    await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken).ConfigureAwait(false);
                }
            }
            catch (TaskCanceledException) when (stoppingToken.IsCancellationRequested) {}
        }

        private void OnConfigurationChanged() {
            using var stream = File.OpenRead(PluginInfo.ConfigFileJson);

            var configFileHash = SHA1.Create().ComputeHash(stream);
            if(_configFileHash.SequenceEqual(configFileHash)) {
                return;
            }

            _logger.LogInformation("Configuration reloaded.");
            PublishConfigurationReloadedNotification().GetAwaiter().GetResult();
            // The hash is stored only after a successful publish, so a failed publish is retried
            // on the next reload of the same content. The startup and midnight publishes set no
            // hash.
            _configFileHash = configFileHash;
        }

        private Task PublishConfigurationReloadedNotification() {
            var config = _configuration.Get<WaiterServerConfig>()
                ?? throw new Exception("Failed to get configuration.");

            return _mediator.Publish(new ConfigurationReloadedNotification(config));
        }
    }
}
