/*
 * Mirrors order events into the local order repository.
 */
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.Infrastructure.FrontNotifications.OrderChanged;

public class OrderCacheOrderChangedNotificationHandler(IOperationService operationService, IOrderRepository repository) : INotificationHandler<OrderChangedNotificationModel>
{
    public Task Handle(OrderChangedNotificationModel notification, CancellationToken cancellationToken)
    {
        // A new order is stored straight from the event entity.
        if (notification.EventType == EntityEventType.Created)
        {
            repository.Add(notification.NewOrder);
            return Task.CompletedTask;
        }

        var orderId = notification.NewOrder.Id;
        // Other events re-read the order from the operation service instead of using the event
        // entity. A missing order is removed from the cache; otherwise the cached entry is updated
        // with what was read.
        var frontOrder = operationService.TryGetOrderById(orderId);
        if (frontOrder == null)
        {
            repository.Remove(notification.NewOrder.Id);
        }
        else
        {
            repository.Update(frontOrder);
        }
        
        return Task.CompletedTask;
    }
}
