/*
 * Refreshes the list of today's past orders whenever a changed order is closed, deleted or no
 * longer found.
 */
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Application.PersonalSales;

namespace WaiterServer.Infrastructure.FrontNotifications.OrderChanged;

public class PastOrdersOrderChangedNotificationHandler(IPastOrdersService pastOrdersService, IOperationService operationService) : INotificationHandler<OrderChangedNotificationModel>
{
    public Task Handle(OrderChangedNotificationModel notification, CancellationToken cancellationToken)
    {
        var orderId = notification.NewOrder.Id;
        var order = operationService.TryGetOrderById(orderId);
        // The property pattern fails for a null order, so a missing order also falls through to
        // the refresh; only open orders return early.
        if (order is { Status: not (OrderStatus.Closed or OrderStatus.Deleted) })
        {
            return Task.CompletedTask;
        }

        return pastOrdersService.UpdateTodayPastOrders();
    }
}
