/*
 * Relays kitchen order change events from the front API into MediatR. Each changed entity is
 * paired with the repository's entry for the same Id before publishing. Subscribe attaches Handle
 * to the KitchenOrderChanged stream, and Handle publishes without blocking that stream.
 */
using System;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using WaiterServer.Infrastructure.KitchenOrders;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.FrontNotifications.KitchenOrderChanged;

public class KitchenOrderChangedNotification : FrontNotification
{
    private readonly IKitchenOrderRepository _repository;
    private readonly IPublisher _publisher;
    private readonly ILogger<KitchenOrderChangedNotification> _logger = LogHost.GetLogger<KitchenOrderChangedNotification>();

    public KitchenOrderChangedNotification(IKitchenOrderRepository repository, INotificationService notifications, IPublisher publisher) : base(notifications)
    {
        _repository = repository;
        _publisher = publisher;
    }

    protected override IDisposable Subscribe(INotificationService notificationService)
    {
        return notificationService.KitchenOrderChanged.Subscribe(Handle);
    }

    /// <summary>
    /// Because this is async void, the stream's callback returns at the first await, and no caller
    /// can observe an escaping exception, hence the catch-all below.
    /// </summary>
    private async void Handle(EntityChangedEventArgs<IKitchenOrder> eventArgs)
    {
        try
        {
            // The repository result fills the record's first slot (OldOrder), and the event entity
            // fills NewOrder.
            var newOrderFromRepo = _repository.TryGet(eventArgs.Entity.Id);

            await _publisher.Publish(
                    new KitchenOrderChangedNotificationModel(newOrderFromRepo, eventArgs.Entity, eventArgs.EventType))
                .ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex)
        {
            // Unlike the before-bill relay, cancellation is also logged here rather than rethrown.
            _logger.LogError(ex, "Failed to handle {Notification} notification", nameof(KitchenOrderChangedNotification));
        }
    }
}
