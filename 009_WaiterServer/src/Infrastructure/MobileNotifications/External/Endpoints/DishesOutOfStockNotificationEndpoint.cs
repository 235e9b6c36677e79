using System.Net.Http;
using Waiter.Shared.Network.DTO.MobileNotifications;

namespace WaiterServer.Infrastructure.MobileNotifications.External.Endpoints
{
    /// <summary>
    /// Эндпоинт для уведомления о перестании блюд в меню
    /// </summary>
    public partial class DishesOutOfStockNotificationEndpoint : NotificationEndpoint
    {
        /// <summary>
        /// Serialised as the JSON request body for the out-of-stock call.
        /// </summary>
        private readonly DishesOutOfStockNotificationDto _body;

        /// <inheritdoc />
        public override HttpContent CreateContent() => ToJson(_body);
    }
}
