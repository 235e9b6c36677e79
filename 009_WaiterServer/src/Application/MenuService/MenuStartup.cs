/*
 * Hosted service that, when the host starts, makes sure a menu exists and then starts the
 * scheduled menu job. If the menu file is already on disk it goes straight to scheduling.
 * Otherwise it first runs a full menu update and schedules only after that update completes
 * without fault. Scheduling waits for the Quartz scheduler to initialize before it calls
 * StartMenuJob on the result.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application.MenuService
{
    public class MenuStartup : IHostedService
    {
        private readonly IMenuProvider _menuProvider;
        private readonly QuartzScheduler _quartzScheduler;
        private readonly ILogger<MenuStartup> _logger = LogHost.GetLogger<MenuStartup>();

        public MenuStartup(IMenuProvider menuProvider,
            QuartzScheduler quartzScheduler)
        {
            _menuProvider = menuProvider;
            _quartzScheduler = quartzScheduler;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            if (MenuFileHandler.FileExists)
            {
                _logger.LogInformation("Menu file exists on disk.");
                return SetupMenuUpdateTimer();
            }

            _logger.LogInformation("Menu file doesn't exist on disk. Starting menu update.");
            // If the update faults or is canceled, OnlyOnRanToCompletion cancels the continuation
            // and no job is scheduled.
            return Task.Run(_menuProvider.UpdateMenu)
                .ContinueWith(x => SetupMenuUpdateTimer(), TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        private Task SetupMenuUpdateTimer()
        {
            return _quartzScheduler.Initialize()
                .ContinueWith(x =>
                {
                    // x.Result is read only after Initialize ran to completion, so it does not
                    // block here.
                    x.Result.StartMenuJob();
                }, TaskContinuationOptions.OnlyOnRanToCompletion);

        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // nothing to stop
            return Task.CompletedTask;
        }
    }
}
