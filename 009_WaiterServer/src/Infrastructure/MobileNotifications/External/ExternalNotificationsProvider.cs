/*
 * Sends mobile notifications over HTTP to waiters who are not connected to NotificationsHub
 * through SignalR. The ready-dishes notice goes to one user and is skipped when that user is
 * tracked on the hub. The stock notices go through SendBroadcastNotification, which sends one
 * request per user who has an open session and no hub connection. Each request is an endpoint
 * object carrying a DTO, run through the shared HTTP client context, and send failures are logged
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using Arbus.Network;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Organization.Sections;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Waiter.Shared.Network.DTO.MobileNotifications;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.MobileNotifications.External.Endpoints;
using WaiterServer.Infrastructure.SignalR;
using WaiterServer.Infrastructure.Users;

namespace WaiterServer.Infrastructure.MobileNotifications.External
{
    /// <inheritdoc />
    [Transient(typeof(INotificationsProvider))]
    public class ExternalNotificationsProvider : INotificationsProvider
    {
        private readonly IHubsUsersTracker _localNotificationUsersTracker;
        private readonly IHttpClientContext _httpContext;
        private readonly IUserRepository _userRepository;
        private readonly IOperationService _operationService;
        private readonly ILogger<ExternalNotificationsProvider> _logger;

        /// <inheritdoc />
        public ExternalNotificationsProvider(
            IHubsUsersTracker localNotificationUsersTracker,
            IHttpClientContext httpContext, 
            IUserRepository userRepository, 
            IOperationService operationService)
        {
            _localNotificationUsersTracker = localNotificationUsersTracker;
            _httpContext = httpContext;
            _userRepository = userRepository;
            _operationService = operationService;
            _logger = LogHost.GetLogger<ExternalNotificationsProvider>();
        }

        /// <summary>
        /// Read on every access, so each DTO asks the operation service for the host restaurant
        /// again.
        /// </summary>
        private Guid DepartmentId => _operationService.GetHostRestaurant().DepartmentId;

        /// <inheritdoc />
        public Task SendDishesReady(Guid userId, ITable table, IReadOnlyList<(Guid id, string name)> readyItems)
        {
            // A user tracked on NotificationsHub gets no HTTP request from this method, which
            // returns an already completed task.
            if (_localNotificationUsersTracker
                .Contains("NotificationsHub", userId))
            {
                return Task.CompletedTask;
            }

            return SendDishesReadyNotificationRequest(userId, table, readyItems);
        }

        private async Task SendDishesReadyNotificationRequest(
            Guid userId, ITable table, IReadOnlyList<(Guid id, string name)> readyItems) 
        {
            try
            {
                // The ToList call below turns this query into a list before the DTO is built, so
                // the DTO holds a list, not a deferred query.
                var items = readyItems.Select(x => new DishesReadyNotificationDto.ReadyDish(x.id, x.name));
                var endpoint = new DishesReadyNotificationEndpoint(new DishesReadyNotificationDto(userId, DepartmentId, table.Number, table.Id, items.ToList()));
                await _httpContext.RunEndpoint(endpoint).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Any exception from building or sending the request is logged here, so the
                // returned task completes normally even when sending fails.
                _logger.LogError(e, "Failed to send notification");
            }
        }

        /// <inheritdoc />
        public Task SendDishesOutOfStock(IReadOnlyList<string> dishes) => SendBroadcastNotification(user => 
        {
            // Each user gets a separate DTO with their own Id, while the same dishes list is
            // shared by all of them.
            var endpoint = new DishesOutOfStockNotificationEndpoint(new DishesOutOfStockNotificationDto(user.Id, DepartmentId, dishes));
            return _httpContext.RunEndpoint(endpoint);
        });

        /// <inheritdoc />
        public Task SendDishesRunningOut(IReadOnlyList<string> dishes) => SendBroadcastNotification(user =>
        {
            var endpoint = new DishesWillBeOutOfStockEndpoint(new DishesWillBeOutOfStockNotificationDto(user.Id, DepartmentId, dishes));
            return _httpContext.RunEndpoint(endpoint);
        });

        /// <inheritdoc />
        public Task SendDishesBackInStock(IReadOnlyList<string> dishes) => SendBroadcastNotification(user =>
        {
            var endpoint = new DishesBackInStockNotificationEndpoint(new DishesBackInStockNotificationDto(user.Id, DepartmentId, dishes));
            return _httpContext.RunEndpoint(endpoint);
        });

        /// <inheritdoc />
        public async Task SendBroadcastNotification(Func<PluginUser, Task> notification)
        {
            // The filter is lazy, so the hub check for each user runs only when the loop reaches
            // that user.
            var users = GetUsersForExternalNotifications();
            foreach (var pluginUser in users)
            {
                try
                {
                    // Sends run one at a time: the next user waits until this request finishes.
                    await notification(pluginUser).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // A failure for one user is logged and the loop goes on to the next user, so
                    // one failed request does not stop the broadcast.
                    _logger.LogError(e, "Failed to send notification");
                    continue;
                }
            }
        }

        /// <summary>
        /// Пользователи с открытой сменой и без подключения по SignalR.
        /// </summary>
        public IEnumerable<PluginUser> GetUsersForExternalNotifications()
        {
            return _userRepository.GetWithOpenSession()
                .Where(x => !_localNotificationUsersTracker.Contains("NotificationsHub", x.Id));
        }
    }
}
