/*
 * Turns raw OrderChanged events from the front notification service into MediatR notifications.
 * Each notification carries both the previously cached order and the new one, which lets handlers
 * compare the two states.
 */
using System;
using MediatR;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.Infrastructure.FrontNotifications.OrderChanged
{
    public class OrderChangedNotification : FrontNotification
    {
        private readonly IOrderRepository orderRepository;
        private readonly IMediator mediator;
        private readonly ILogger<OrderChangedNotification> _logger = LogHost.GetLogger<OrderChangedNotification>();

        public OrderChangedNotification(INotificationService notifications, IOrderRepository orderRepository, IMediator mediator) : base(notifications)
        {
            this.orderRepository = orderRepository;
            this.mediator = mediator;
        }

        protected override IDisposable Subscribe(INotificationService notificationService)
        {
            // Each arriving event is passed to NotificationArrived, and the returned handle is
            // what ends the subscription.
            return notificationService.OrderChanged.Subscribe(NotificationArrived);
        }

        public void NotificationArrived(EntityChangedEventArgs<IOrder> p)
        {
            try
            {
                // Read before publishing, so OldOrder is whatever the repository held when the
                // event arrived, and null for orders it does not hold yet.
                var frontOrder = orderRepository.TryGet(p.Entity.Id)?.FrontOrder;
                mediator.Publish(new OrderChangedNotificationModel(frontOrder, p.Entity, p.EventType));
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown out of the subscription callback.
                _logger.LogError(ex, "Failed to handle {NotificationName} notification.", nameof(OrderChanged));
            }
        }
    }
    
    public record OrderChangedNotificationModel(IOrder? OldOrder, IOrder NewOrder, EntityEventType EventType) : INotification;
}
