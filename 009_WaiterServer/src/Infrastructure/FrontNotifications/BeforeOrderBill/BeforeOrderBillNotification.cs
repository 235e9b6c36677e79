/*
 * Relays the front API's before-bill event into MediatR by repackaging each event tuple as a
 * BeforeOrderBillNotificationModel and publishing it synchronously. Subscribe attaches Handle to
 * the notification service's BeforeOrderBill stream and returns the subscription handle.
 */
using System;
using System.Reactive.Linq;
using MediatR;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.FrontNotifications.BeforeOrderBill;

public class BeforeOrderBillNotification : FrontNotification
{
    private readonly IPublisher _publisher;
    private readonly ILogger<BeforeOrderBillNotification> _logger = LogHost.GetLogger<BeforeOrderBillNotification>();

    public BeforeOrderBillNotification(INotificationService notificationService, IPublisher publisher) : base(notificationService)
    {
        _publisher = publisher;
    }

    protected override IDisposable Subscribe(INotificationService notificationService)
    {
        return notificationService.BeforeOrderBill.Subscribe(Handle);
    }

    private void Handle((Brarovo.Front.Api.Data.Orders.IOrder order, Brarovo.Front.Api.Data.Security.IUser user,
            IOperationService operationService, Brarovo.Front.Api.UI.IViewManager viewManager) obj)
    {
        try
        {
            // Blocks the notifying thread until every MediatR handler has finished, so handlers
            // run before the event source continues; the tuple's user is not forwarded.
            _publisher.Publish(new BeforeOrderBillNotificationModel(obj.order, obj.operationService, obj.viewManager))
                .GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates back to the event source instead of being logged.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed here, so it does not escape into the
            // BeforeOrderBill stream.
            _logger.LogError(ex, "Failed to handle BeforeOrderBill notification");
        }
    }
}
