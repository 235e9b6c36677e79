/*
 * Reacts to the front reporting a removed cafe session by releasing the current cashier. It then
 * logs food pairings analytics for the span from the session's open time to now. Other session
 * event types are ignored. The handler is async void, so the try/catch logs failures from either
 * step rather than returning them to the caller.
 */
using System;
using FoodPairings.Services.Analytics;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using WaiterServer.Application.FiscalCheque.Cashier;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.FrontNotifications {
	public class CafeSessionChangedNotification : FrontNotification {
		private readonly ILogger<CafeSessionChangedNotification> _logger;
		private readonly ICashierService _cashierService;
		private readonly IFoodPairingsAnalyticsService _foodPairingsAnalyticsService;

		public CafeSessionChangedNotification(INotificationService notificationService, ICashierService cashierService, IFoodPairingsAnalyticsService foodPairingsAnalyticsService) : base(notificationService) {
			_cashierService = cashierService;
			_foodPairingsAnalyticsService = foodPairingsAnalyticsService;
			_logger = LogHost.GetLogger<CafeSessionChangedNotification>();
		}

		protected override IDisposable Subscribe(INotificationService notificationService) {
			return notificationService.CafeSessionChanged.Subscribe(Handle);
		}

		private async void Handle(EntityChangedEventArgs<ICafeSession> obj) {
			try {
				if(obj.EventType == EntityEventType.Removed) {
					// The cashier is released before the analytics call is awaited, so a failing
					// analytics query still leaves the cashier released.
					_cashierService.ReleaseCashier();

					var analytics = await _foodPairingsAnalyticsService.GetFoodPairingsAnalytics(obj.Entity.OpenTime, DateTime.Now).ConfigureAwait(false);
					_logger.LogInformation("Food pairings analytics {From} - {To}:\n{Analytics}", obj.Entity.OpenTime, DateTime.Now, analytics);
				}
			} catch(Exception e) {
				_logger.LogError(e, "Failed to handle notification");
			}
		}
	}
}
