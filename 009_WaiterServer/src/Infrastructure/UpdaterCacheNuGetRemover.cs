/*
 * Deletes this plugin's NuGet packages from the updater's cache folder when the host starts, and
 * does nothing on stop. Any exception, such as a missing parent directory or a file that cannot be
 * deleted, is logged and swallowed so startup continues.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure
{
    public class UpdaterCacheNuGetRemover : IHostedService
    {
        private const string _nuGetPackageFileWildcard = "WaiterServer*.nupkg";
        /// <summary>
        /// The cache sits beside the plugin directory: for a plugin directory Plugins/WaiterServer
        /// it resolves to Plugins/&lt;updater folder&gt;/cache.
        /// </summary>
        public string Cache => Path.Combine(Directory.GetParent(PluginInfo.Directory).ToString(), "Brarovo.Front.Api.Updater", "cache");
        private readonly ILogger<UpdaterCacheNuGetRemover> _logger = LogHost.GetLogger<UpdaterCacheNuGetRemover>();

        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (!Directory.Exists(Cache))
                {
                    _logger.LogInformation("Updater/Cache doesn't exist.");
                    return Task.CompletedTask;
                }
            
                ClearCache();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to clear Cache.");
            }

            return Task.CompletedTask;
        }

        private void ClearCache()
        {
            // Only top-level files matching the wildcard are removed; a failing delete ends the
            // loop and leaves later files in place.
            var files = Directory.GetFiles(Cache, _nuGetPackageFileWildcard, SearchOption.TopDirectoryOnly);
            
            foreach (var file in files)
            {
                _logger.LogInformation("Delete {File}", file);
                File.Delete(file);
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
