/*
 * Sends a dishes-ready push to mobile devices when an order change makes items ready that were not
 * ready in the previously cached order.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Infrastructure.MobileNotifications;

namespace WaiterServer.Infrastructure.FrontNotifications.OrderChanged;

public class DishesReadyPushNotificationOrderChangedHandler(IMobileNotificationsService mobileNotificationsService) : INotificationHandler<OrderChangedNotificationModel>
{
    public Task Handle(OrderChangedNotificationModel notification, CancellationToken cancellationToken)
    {
        // A first sighting of an order, with no cached old version, sends nothing, since readiness
        // can only be judged against a prior state.
        if (notification.OldOrder == null)
        {
            return Task.CompletedTask;
        }

        var newReadyItems = ItemsReadyComparator
            .GetNewReadyItems(notification.OldOrder, notification.NewOrder)
            .ToList();

        if (newReadyItems.Count > 0)
        {
            mobileNotificationsService.SendDishesReady(newReadyItems, notification.NewOrder);
        }

        return Task.CompletedTask;
    }
}
