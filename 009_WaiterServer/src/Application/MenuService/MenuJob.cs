/*
 * Quartz job that logs a start message and runs the menu provider's update on a thread-pool
 * thread. It returns that task so Quartz sees when the update finishes.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using System.Threading.Tasks;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application.MenuService
{
    /// <summary>
    /// Menu update job
    /// </summary>
    [Transient]
    public class MenuJob : IJob
    {
        private readonly IMenuProvider _menuUpdater;
        private readonly ILogger<MenuJob> _logger = LogHost.GetLogger<MenuJob>();

        public MenuJob(IMenuProvider menuUpdater)
        {
            _menuUpdater = menuUpdater;
        }

        /// <summary>
        /// Menu update job
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            _logger.LogInformation("Start menu update.");
            // Exceptions from UpdateMenu surface through the returned task rather than being
            // thrown from Execute.
            return Task.Run(_menuUpdater.UpdateMenu);
        }
    }
}
