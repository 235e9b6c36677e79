/*
 * Listens to the order-changed stream and, for each event, first brings the local order cache in
 * line and then refreshes the order's hints. Created events put the payload into the cache
 * directly. Other events re-read the order from the operation service, removing it from the cache
 * when not found and replacing it otherwise. Hints are updated asynchronously when the order can
 * still be found, or removed otherwise. Exceptions are logged rather than passed back to the
 * notification source.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Application.Hints;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.Infrastructure.FrontNotifications
{
    public class OrderChangedNotification : FrontNotification
    {
        private readonly IOrderRepository orderCache;
        private readonly IOperationService operations;
        private readonly IHintsService hintsService;

        public OrderChangedNotification(IOrderRepository orderCache,
            INotificationService notifications,
            IOperationService operations,
            IHintsService hintsService) : base(notifications)
        {
            this.orderCache = orderCache;
            this.operations = operations;
            this.hintsService = hintsService;
            _logger = LogHost.GetLogger<OrderChangedNotification>();
        }

        protected override IDisposable Subscribe(INotificationService notificationService)
        {
            // Disposing the returned subscription stops further calls to NotificationArrived.
            return notificationService.OrderChanged.Subscribe(NotificationArrived);
        }

        public void NotificationArrived(EntityChangedEventArgs<IOrder> p)
        {
            try
            {
                UpdateOrderInCache(p.Entity, p.EventType);
                // UpdateOrderHints is async void, so this call returns at its first await;
                // failures after that point are caught inside it, not by this try.
                UpdateOrderHints(p.Entity);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to handle {NotificationName} notification.", nameof(INotificationService.OrderChanged));
            }
        }

        private void UpdateOrderInCache(IOrder order, EntityEventType eventType)
        {
            if (eventType == EntityEventType.Created)
            {
                // Created events trust the payload as-is, without looking the order up again.
                orderCache.Add(order);
            }
            else
            {
                UpdateOrder(order.Id);
            }
        }

        private void UpdateOrder(Guid orderId)
        {
            // Reads the current state instead of the event payload; a null result means the order
            // is no longer known, so its cache entry is dropped.
            IOrder? order = operations.TryGetOrderById(orderId);
            if (order is null)
            {
                orderCache.Remove(orderId);
            }
            else
            {
                orderCache.Update(order);
            }
        }

        private async void UpdateOrderHints(IOrder order)
        {
            try
            {
                // This lookup is separate from the cache step, and the hints update is given the
                // event's order object, not the freshly read one.
                if (operations.TryGetOrderById(order.Id) != null)
                {
                    await hintsService.UpdateHintsForOrder(order).ConfigureAwait(false);
                }
                else
                {
                    hintsService.RemoveHintsForOrder(order);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to handle {NotificationName} notification.", nameof(INotificationService.OrderChanged));
            }
        }
    }
}
