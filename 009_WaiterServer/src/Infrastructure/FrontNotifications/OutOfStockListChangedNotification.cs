/*
 * Turns stop-list remaining-amount change events into mobile notifications. Each event restarts a
 * one-shot 15-second timer, so a burst of events yields one check after the last of them. When the
 * timer fires, the current out-of-stock list is fetched and compared with the last known list to
 * find products that are newly out of stock, running out, or back in stock. Each non-empty group
 * is sent in that order, and the new list becomes the baseline only after all three sends finish.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Waiter.Shared.Domain.Food.OutOfStock;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.OutOfStock;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.MobileNotifications;

namespace WaiterServer.Infrastructure.FrontNotifications
{
    public partial class OutOfStockListChangedNotification : FrontNotification
    {
        /// <summary>
        /// Debounce window: events at 0s and 10s give a single check at 25s.
        /// </summary>
        private static readonly TimeSpan _delayBeforeSendNotifications;

        private readonly IMobileNotificationsService _mobileNotificationsService;
        private readonly IOperationService _operations;
        /// <summary>
        /// Baseline the comparisons diff against; it is empty until Subscribe replaces it with the
        /// current list.
        /// </summary>
        private OutOfStockList _lastKnownOutOfStockList;
        private Timer _notificationTimer;

        static OutOfStockListChangedNotification()
        {
            _delayBeforeSendNotifications = TimeSpan.FromSeconds(15);
        }

        public OutOfStockListChangedNotification(INotificationService notificationService,
            IMobileNotificationsService mobileNotificationsService,
            IOperationService operations) : base(notificationService)
        {
            _mobileNotificationsService = mobileNotificationsService;
            _operations = operations;
            _logger = LogHost.GetLogger<OutOfStockListChangedNotification>();
            _lastKnownOutOfStockList = new OutOfStockList();
        }

        protected override IDisposable Subscribe(INotificationService notificationService)
        {
            // The snapshot is taken before subscribing, so the first diff reports only changes
            // made after subscription rather than everything already out of stock.
            _lastKnownOutOfStockList = _operations.GetOutOfStockList();
            return notificationService.StopListProductsRemainingAmountsChanged.Subscribe(_ => Handle());
        }

        private void Handle()
        {
            // Disposing the pending timer cancels its scheduled run, which is what collapses
            // repeated events into one check.
            _notificationTimer?.Dispose();
            // A period of -1 (infinite) makes the timer fire once after the 15000 ms due time
            // rather than repeatedly.
            _notificationTimer = new Timer(NotifyAboutOutOfStockListChanges, null, (int) _delayBeforeSendNotifications.TotalMilliseconds, -1);
        }

        /// <summary>
        /// Runs on a thread-pool timer thread; as async void, an exception here is not returned to
        /// any caller, so it is logged here.
        /// </summary>
        private async void NotifyAboutOutOfStockListChanges(object _)
        {
            try
            {
                var newList = _operations.GetOutOfStockList();
                await NotifyAboutOutOfStockPositions(newList).ConfigureAwait(false);
                await NotifyAboutRunningOutPositions(newList).ConfigureAwait(false);
                await NotifyAboutBackInStockPositions(newList).ConfigureAwait(false);
                // The baseline is set only after every send completes; if one throws, the old
                // baseline stays, so the next check diffs from it again and may resend groups
                // already delivered.
                _lastKnownOutOfStockList = newList;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to handle {NotificationName} notification.", nameof(INotificationService.StopListProductsRemainingAmountsChanged));
            }
        }

        private Task NotifyAboutOutOfStockPositions(OutOfStockList newList)
        {
            var outOfStockProducts = OutOfStockListComparer.GetOutOfStockProductsNames(_lastKnownOutOfStockList, newList);
            // An empty group sends nothing and completes immediately.
            if (!outOfStockProducts.Any())
            {
                return Task.CompletedTask;
            }
            return _mobileNotificationsService.SendDishesOutOfStock(outOfStockProducts);
        }

        private Task NotifyAboutRunningOutPositions(OutOfStockList newList)
        {
            var runningOutProductsNames = OutOfStockListComparer.GetRunningOutProductsNames(_lastKnownOutOfStockList, newList);
            if (!runningOutProductsNames.Any())
            {
                return Task.CompletedTask;
            }
            return _mobileNotificationsService.SendDishesRunningOut(runningOutProductsNames);
        }

        private Task NotifyAboutBackInStockPositions(OutOfStockList newList)
        {
            var backInStockProductsNames = OutOfStockListComparer.GetBackInStockProductsNames(_lastKnownOutOfStockList, newList);
            if (!backInStockProductsNames.Any())
            {
                return Task.CompletedTask;
            }
            return _mobileNotificationsService.SendDishesBackInStock(backInStockProductsNames);
        }
    }
}
