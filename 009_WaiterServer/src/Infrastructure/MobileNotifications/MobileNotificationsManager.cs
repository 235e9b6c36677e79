/*
 * Sends ready-dish notifications, one request per waiter. Completed cooking items without a waiter
 * are dropped and the rest are grouped by waiter ID. Each group is sent with the host restaurant's
 * department and the order's first table. Errors inside the send loop are logged rather than
 * thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Arbus.Network.Abstractions;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.MobileNotifications
{
    [Transient(typeof(IMobileNotificationsManager))]
    public class MobileNotificationsManager : IMobileNotificationsManager
    {
        private readonly ILogger<MobileNotificationsManager> _logger = LogHost.GetLogger<MobileNotificationsManager>();
        private readonly IHttpClientContext _httpContext;
        private readonly IOperationService _operationService;
        
        /// <summary>
        /// Read on each access, so the host restaurant is queried once per waiter group.
        /// </summary>
        private Guid DepartmentId => _operationService.GetHostRestaurant().DepartmentId;

        public MobileNotificationsManager(IHttpClientContext httpContext, IOperationService operationService)
        {
            _httpContext = httpContext;
            _operationService = operationService;
        }

        public async Task SendDishesReady(IReadOnlyList<IOrderCookingItem> completedItems, IOrder order)
        {
            try
            {
                // For example, five items (three from waiter A, one from waiter B and one with no
                // waiter) give two requests, carrying three dishes and one dish.
                var groupedByWaiter = completedItems
                    .Where(item => item.Waiter != null)
                    .GroupBy(x => x.Waiter!.Id);

                foreach (var dishWaiterGroup in groupedByWaiter)
                {
                    var waiterItems = dishWaiterGroup.ToList();
                    var endpoint = new DishesReadyNotificationEndpoint(dishWaiterGroup.Key, DepartmentId, order.Tables.First(), waiterItems);
                    _logger.LogInformation("Send {Count} DishesReady mobile notifications to {UserId}.", waiterItems.Count, dishWaiterGroup.Key);
                    // Requests are sent one after another. Because the try wraps the whole loop,
                    // one failure stops the groups not yet sent. An order with no tables throws at
                    // First() and is logged the same way.
                    await _httpContext.RunEndpoint(endpoint).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to send mobile notification for {CookingItemsAmount} dishes.", completedItems.Count);
            }
        }
    }
}
