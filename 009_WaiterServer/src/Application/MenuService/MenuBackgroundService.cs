/*
 * Keeps the menu current by running the menu provider's update, once at startup when no menu file
 * is on disk and then once per hour. StartAsync performs that first update before the hosted loop
 * begins. ExecuteAsync then alternates between waiting until thirty seconds past the next UTC hour
 * and running an update. A cancellation during the wait ends the loop quietly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application.MenuService
{
    /// <summary>
    /// Background service that updates the menu every hour.
    /// </summary>
    public class MenuBackgroundService : BackgroundService
    {
        private IMenuProvider _menuProvider;
        private readonly ILogger<MenuBackgroundService> _logger;
        
        public MenuBackgroundService(IMenuProvider menuProvider)
        {
            _menuProvider = menuProvider;
            _logger = LogHost.GetLogger<MenuBackgroundService>();
        }

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            if (!MenuFileHandler.FileExists)
            {
                _logger.LogInformation("Menu file doesn't exist on disk. Starting menu update.");
                // Awaited before base.StartAsync, so host startup waits for the first menu to be
                // built when no file exists yet.
                await UpdateMenu().ConfigureAwait(false);
            }
            await base.StartAsync(cancellationToken).ConfigureAwait(false);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // The token is only checked between cycles, so an update that has already started
                // runs to completion before the loop exits.
                while (!stoppingToken.IsCancellationRequested)
                {
                    await WaitForMenuUpdate(stoppingToken).ConfigureAwait(false);
                    await UpdateMenu().ConfigureAwait(false);
                }
            }
            catch (TaskCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Do nothing
            }
        }
        
        private static Task WaitForMenuUpdate(CancellationToken stoppingToken)
        {
            return Task.Delay(GetNextMenuUpdateTime(), stoppingToken);
        }

        /// <summary>
        /// Получить время до следующего обновления меню.
        /// Меню будет обновлено в начале следующего часа
        /// </summary>
        public static TimeSpan GetNextMenuUpdateTime()
        {
            var currentTime = DateTime.UtcNow;
            // Example: at 14:20:10 UTC the target is 14:00:30 plus one hour, which is 15:00:30, so
            // the delay is 40 min 20 s. At 14:00:10 the target is also 15:00:30, so the update due
            // at 14:00:30 is skipped.
            return new DateTime(currentTime.Year, currentTime.Month, currentTime.Day, currentTime.Hour, 0, 30).AddHours(1) - currentTime;
        }

        private Task UpdateMenu()
        {
            // Runs the synchronous provider call on a thread-pool thread so the caller is not
            // blocked while it works.
            return Task.Run(_menuProvider.TryUpdateMenu);
        }

    }
}
