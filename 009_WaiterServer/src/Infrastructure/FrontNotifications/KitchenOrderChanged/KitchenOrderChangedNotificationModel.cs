using MediatR;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;

namespace WaiterServer.Infrastructure.FrontNotifications.KitchenOrderChanged;

/// <param name="OldOrder"> Заказ до изменения </param>
/// <param name="NewOrder"> Заказ после изменения </param>
/// <param name="EventType"> Тип изменений </param>
public record KitchenOrderChangedNotificationModel(IKitchenOrder OldOrder, IKitchenOrder NewOrder, EntityEventType EventType) : INotification;
