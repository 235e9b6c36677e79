using System.Net.Http;
using Waiter.Shared.Network.DTO.MobileNotifications;

namespace WaiterServer.Infrastructure.MobileNotifications.External.Endpoints
{
    /// <summary>
    /// Эндпоинт для уведомлений о готовности блюд
    /// </summary>
    public partial class DishesReadyNotificationEndpoint: NotificationEndpoint
    {
        /// <summary>
        /// Serialised as the JSON request body for the dishes-ready call.
        /// </summary>
        private readonly DishesReadyNotificationDto _body;

        /// <inheritdoc />
        public override HttpContent CreateContent() => ToJson(_body);
    }
}
