using System.Net.Http;
using Waiter.Shared.Network.DTO.MobileNotifications;

namespace WaiterServer.Infrastructure.MobileNotifications.External.Endpoints
{
    /// <summary>
    /// Эндпоинт для скорого истечения блюд в меню
    /// </summary>
    public partial class DishesWillBeOutOfStockEndpoint: NotificationEndpoint
    {
        /// <summary>
        /// Serialised as the JSON request body for the running-out call.
        /// </summary>
        private readonly DishesWillBeOutOfStockNotificationDto _body;

        /// <inheritdoc />
        public override HttpContent CreateContent() => ToJson(_body);
    }
}
