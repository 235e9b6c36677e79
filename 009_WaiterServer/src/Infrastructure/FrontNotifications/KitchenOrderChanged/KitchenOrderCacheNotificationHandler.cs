/*
 * Keeps the kitchen order cache in step with the front order it belongs to: the kitchen order is
 * dropped once that front order is gone, closed or deleted, and is stored otherwise.
 */
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Infrastructure.KitchenOrders;

namespace WaiterServer.Infrastructure.FrontNotifications.KitchenOrderChanged;

public class KitchenOrderCacheNotificationHandler(IKitchenOrderRepository repository, IOperationService operationService) : INotificationHandler<KitchenOrderChangedNotificationModel>
{
    public Task Handle(KitchenOrderChangedNotificationModel notification, CancellationToken cancellationToken)
    {
        var frontOrder = operationService.TryGetOrderById(notification.NewOrder.BaseOrderId);
        // Kitchen and front orders are linked through BaseOrderId, while removal uses the kitchen
        // order's own Id.
        if (frontOrder == null || frontOrder.Status is OrderStatus.Closed or OrderStatus.Deleted)
        {
            repository.Remove(notification.NewOrder.Id);
        }
        else
        {
            repository.AddOrUpdate(notification.NewOrder);
        }

        return Task.CompletedTask;
    }
}
