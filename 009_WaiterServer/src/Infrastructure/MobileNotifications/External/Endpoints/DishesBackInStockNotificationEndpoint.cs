using System.Net.Http;
using Waiter.Shared.Network.DTO.MobileNotifications;

namespace WaiterServer.Infrastructure.MobileNotifications.External.Endpoints
{
    /// <summary>
    /// Эндпоинт для уведомления о появлении блюд в меню
    /// </summary>
    public partial class DishesBackInStockNotificationEndpoint : NotificationEndpoint
    {
        /// <summary>
        /// Serialised as the JSON request body for the back-in-stock call.
        /// </summary>
        private readonly DishesBackInStockNotificationDto _body;

        /// <inheritdoc />
        public override HttpContent CreateContent() => ToJson(_body);
    }
}
