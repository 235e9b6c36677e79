/*
 * Reports a finished dine-in order to the food pairings analytics service when an order update
 * closes it and the feature is available.
 */
using System.Threading;
using System.Threading.Tasks;
using FoodPairings.Services.Analytics;
using MediatR;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Application;
using WaiterServer.Application.Licensing.WaiterProfessionalLicensing;

namespace WaiterServer.Infrastructure.FrontNotifications.OrderChanged
{
    public class FoodPairingsOrderChangedNotificationHandler : INotificationHandler<OrderChangedNotificationModel>
    {
        private readonly IFoodPairingsAnalyticsService foodPairingsAnalyticsService;
        private readonly IWaiterProfessionalLicenseService waiterProfessionalLicenseService;

        public FoodPairingsOrderChangedNotificationHandler(IFoodPairingsAnalyticsService foodPairingsAnalyticsService, IWaiterProfessionalLicenseService waiterProfessionalLicenseService)
        {
            this.foodPairingsAnalyticsService = foodPairingsAnalyticsService;
            this.waiterProfessionalLicenseService = waiterProfessionalLicenseService;
        }

        public Task Handle(OrderChangedNotificationModel notification, CancellationToken cancellationToken)
        {
            var order = notification.NewOrder;

            // The event's new order is what gets tracked; nothing is compared with the old one.
            if (ShouldTrackAnalytics(order, notification.EventType)) {
                foodPairingsAnalyticsService.TrackFoodPairingOrderInfo(order);
            }

            return Task.CompletedTask;
        }

        private bool ShouldTrackAnalytics(IOrder order, EntityEventType eventType)
        {
            // All four conditions must hold. Delivery orders never count, and only Closed status
            // with an Updated event qualifies, so a Created event for an already closed order is
            // skipped. The license check runs only after the cheaper status tests pass.
            return order is not IDeliveryOrder
                   && order.Status == OrderStatus.Closed
                   && IsFoodPairingsEnabled()
                   && eventType == EntityEventType.Updated;
        }

        private bool IsFoodPairingsEnabled()
        {
            // Either a professional license or the global feature flag turns the feature on.
            return waiterProfessionalLicenseService.HasLicense()
                   || FeatureFlags.FoodPairingsEnabled;
        }
    }
}
