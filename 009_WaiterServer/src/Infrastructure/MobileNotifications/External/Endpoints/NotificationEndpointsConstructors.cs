/*
 * Constructors of the four notification endpoint classes. Each stores its DTO as the body and
 * gives the base class POST and the path segment for its notification.
 */
using System.Net.Http;
using Waiter.Shared.Network.DTO.MobileNotifications;

namespace WaiterServer.Infrastructure.MobileNotifications.External.Endpoints
{
    // The halves of the Dishes* endpoints that ExternalNotificationsProvider calls: each POSTs its DTO to
    // {host}/api/v1/notifications/mobile/{notification}.

    public partial class DishesReadyNotificationEndpoint
    {
        /// <summary>
        /// The four constructors differ only in DTO type and path segment, dishes-ready here. The
        /// base receives the method and the segment, and _body keeps the DTO that the endpoint
        /// sends.
        /// </summary>
        public DishesReadyNotificationEndpoint(DishesReadyNotificationDto body) : base(HttpMethod.Post, "dishes-ready")
        {
            _body = body;
        }
    }

    public partial class DishesOutOfStockNotificationEndpoint
    {
        public DishesOutOfStockNotificationEndpoint(DishesOutOfStockNotificationDto body) : base(HttpMethod.Post, "dishes-out-of-stock")
        {
            _body = body;
        }
    }

    public partial class DishesWillBeOutOfStockEndpoint
    {
        public DishesWillBeOutOfStockEndpoint(DishesWillBeOutOfStockNotificationDto body) : base(HttpMethod.Post, "dishes-will-be-out-of-stock")
        {
            _body = body;
        }
    }

    public partial class DishesBackInStockNotificationEndpoint
    {
        public DishesBackInStockNotificationEndpoint(DishesBackInStockNotificationDto body) : base(HttpMethod.Post, "dishes-back-in-stock")
        {
            _body = body;
        }
    }
}
