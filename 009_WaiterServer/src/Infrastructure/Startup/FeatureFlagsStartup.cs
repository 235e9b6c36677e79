/*
 * At host startup, fetches remote feature flags from Flagsmith for an identity built from the host
 * restaurant and terminal, then applies them. The DxBx integration flag is stored in the static
 * FeatureFlags, and a true plugin_is_blocked flag blocks the plugin through the license service.
 * Any failure in fetching or parsing is logged and swallowed, so startup continues with whatever
 * flag state already existed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Arbus.JetBrains.Annotations;
using Flagsmith;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using WaiterServer.Application;
using WaiterServer.Application.UserLicensing;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.Startup
{
    [UsedImplicitly]
    public class FeatureFlagsStartup : IHostedService
    {
        private readonly IOperationService _operationService;
        private readonly IPluginIntegrationService _integration;
        private readonly ILicenseService _licenseService;
        private readonly ILogger<FeatureFlagsStartup> _logger;
        
        public FeatureFlagsStartup(
            IOperationService operationService,
            IPluginIntegrationService integration, 
            ILicenseService licenseService)
        {
            _operationService = operationService;
            _integration = integration;
            _licenseService = licenseService;
            _logger = LogHost.GetLogger<FeatureFlagsStartup>();
        }
        
        /// <summary>
        /// Runs once when the host starts; exceptions are caught here so that a flag outage does
        /// not stop the host.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                await InitializeFeatureFlags().ConfigureAwait(false);
                _logger.LogInformation("Feature flags initialized");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to get feature flags");
            }
        }

        private async Task InitializeFeatureFlags()
        {
            var flags = await GetFlags().ConfigureAwait(false);
            
            // bool.Parse throws on anything but "true" or "false" text, ignoring case. Because
            // this parse runs first, a bad value here also skips the block check.
            FeatureFlags.DxBxIntegrationEnabled = bool.Parse(await flags.GetFeatureValue("dx_bx_integration_enabled").ConfigureAwait(false));
            
            var pluginIsBlocked = bool.Parse(await flags.GetFeatureValue("plugin_is_blocked").ConfigureAwait(false));
            if (pluginIsBlocked)
            {
                _licenseService.BlockPlugin();
            }
        }

        private Task<IFlags> GetFlags()
        {
            var (identity, traits) = GetIdentities();
            // A new client is created on each call.
            return CreateFlagsmithClient().GetIdentityFlags(identity, traits);
        }

        private static FlagsmithClient CreateFlagsmithClient()
        {
            return new FlagsmithClient(
                new FlagsmithConfiguration
                {
                    EnvironmentKey = "<FLAGSMITH_ENVIRONMENT_KEY>",
                    ApiUrl = "https://flags.example/api/v1/",
                    Logger = LogHost.GetLogger<FlagsmithClient>()
                }
            );
        }

        private (string identity, List<ITrait> traits) GetIdentities()
        {
            var restaurant = _operationService.GetHostRestaurant();
            var terminal = _operationService.GetHostTerminal();
            
            // The capacity matches the seven traits added below.
            var traits = new List<ITrait>(7)
            {
                new Trait("legal_name", restaurant.LegalName, false),
                new Trait("company_name", restaurant.CompanyName, false),
                new Trait("restaurant_name", restaurant.Name, false),
                new Trait("department_id", restaurant.DepartmentId, false),
                new Trait("terminal_name", terminal.Name, false), 
                new Trait("terminal_id", terminal.Id, false),
                new Trait("server_url", GetServerUrl(), false)
            };

            // Restaurant name and terminal id joined by an underscore; for example, "Central" and
            // 42 give "Central_42".
            var identity = $"{restaurant.Name}_{terminal.Id}";
            
            return (identity, traits);
        }

        private string GetServerUrl()
        {
            try
            {
                var rmsPath = _integration.GetConfigsDirectoryPath();
                // config.xml is read from two directories above the configs directory, using a
                // backslash-separated relative path.
                var config = XElement.Load(Path.Combine(rmsPath, @"..\..\config.xml"));
                // A missing serverUrl element yields an empty string instead of null.
                return config.Element("serverUrl")?.Value ?? string.Empty;
            }
            catch (Exception e)
            {
                // Any load or parse failure is logged and also yields an empty string, so the
                // traits can still be built.
                _logger.LogError(e, "Failed to get server url");
                return string.Empty;
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Nothing to release, since no client is kept between calls.
            return Task.CompletedTask;
        }
    }
}
