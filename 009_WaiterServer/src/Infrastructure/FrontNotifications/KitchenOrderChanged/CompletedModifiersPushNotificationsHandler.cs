/*
 * Reacts to a kitchen order change by finding modifiers that became ready between the previous and
 * current kitchen order. If any did, it sends a mobile push about them together with the matching
 * front order.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Kitchen;
using WaiterServer.Infrastructure.MobileNotifications;

namespace WaiterServer.Infrastructure.FrontNotifications.KitchenOrderChanged;

public class CompletedModifiersPushNotificationsHandler(IMobileNotificationsService mobileNotificationsService, IOperationService operationService) : INotificationHandler<KitchenOrderChangedNotificationModel>
{
    public Task Handle(KitchenOrderChangedNotificationModel notification, CancellationToken cancellationToken)
    {
        // Without a previous kitchen order there is no baseline to compare against, so nothing
        // counts as newly ready.
        if (notification.OldOrder == null)
        {
            return Task.CompletedTask;
        }

        var newReadyItems = ItemsReadyComparator
            .GetNewReadyModifiers(notification.OldOrder, notification.NewOrder)
            .ToList();

        if (newReadyItems.Count > 0)
        {
            var frontOrder = operationService.GetOrderById(notification.NewOrder.BaseOrderId);
            
            return mobileNotificationsService.SendModifiersReady(newReadyItems, frontOrder);
        }
        
        return Task.CompletedTask;
    }
}
