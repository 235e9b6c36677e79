/*
 * Base hosted service for the notification handlers: StartAsync calls the subclass's Subscribe
 * once and keeps the returned subscription, and StopAsync disposes it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Brarovo.Front.Api;

namespace WaiterServer.Infrastructure.FrontNotifications {
	public abstract class FrontNotification : IHostedService {
		private INotificationService _notificationService;
		private IDisposable _subscription;

		protected FrontNotification(INotificationService notificationService) {
			_notificationService = notificationService;
		}

		public Task StartAsync(CancellationToken cancellationToken) {
			_subscription = Subscribe(_notificationService);
			return Task.CompletedTask;
		}

		public Task StopAsync(CancellationToken cancellationToken) {
			// The null-conditional dispose tolerates StopAsync running before StartAsync or a
			// Subscribe that returned null.
			_subscription?.Dispose();
			return Task.CompletedTask;
		}

		protected abstract IDisposable Subscribe(INotificationService notificationService);
	}
}
