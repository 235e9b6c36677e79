/*
 * Keeps an in-memory map of open orders keyed by order id, fed by AddUpdateRemoveOrder, which
 * adds, replaces or drops an order depending on its waiter and status. On update it compares item
 * statuses between the cached and incoming order and sends a dish-ready notification for items
 * that have just become done. The nested hosted service first loads every order from the operation
 * service into the cache. Then, only in multi-cash-register setups or when the config flag asks
 * for it, it prunes once a minute any cached orders the host no longer returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Waiter.Shared.Domain.Exceptions;
using WaiterServer.Application;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.MobileNotifications;

namespace WaiterServer.Infrastructure.Orders
{
    [Singletone(typeof(IOrderCache))]
    public class OrderCache: IOrderCache
    {
        private readonly ILogger<OrderCache> _logger = LogHost.GetLogger<OrderCache>();

        /// <summary>
        /// Written from the startup load, from order updates and from the pruning loop, which is
        /// why a concurrent dictionary is used.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, PluginOrder> _openOrders = new ConcurrentDictionary<Guid, PluginOrder>();
        private readonly IWaiterFavouriteTables _favouriteTables;
        private readonly IMobileNotificationsManager _mobileNotifications;

        /// <summary>
        /// Returns a copy of the values, so callers can iterate it while the cache changes
        /// underneath.
        /// </summary>
        public IReadOnlyCollection<PluginOrder> Orders => _openOrders.Values.ToList();

        public OrderCache(
            IWaiterFavouriteTables favouriteTables,
            IMobileNotificationsManager mobileNotificationsManager)
        {
            _favouriteTables = favouriteTables;
            _mobileNotifications = mobileNotificationsManager;
        }

        public void AddUpdateRemoveOrder(IOrder newOrder)
        {
            // An order with no waiter, or one that is closed or deleted, is removed rather than
            // stored; removing an id that is not cached does nothing.
            if (IsNewBanquet() || OrderClosedOrDeleted())
            {
                TryRemove(newOrder.Id);
                return;
            }

            AddOrUpdate(newOrder);

            void AddOrUpdate(IOrder i)
            {
                if (_openOrders.TryGetValue(i.Id, out var pluginOrder))
                    Update(i, pluginOrder);
                else
                    Add(i);
            }

            bool IsNewBanquet() => newOrder.Waiter == null;

            bool OrderClosedOrDeleted() => newOrder.Status == OrderStatus.Closed || newOrder.Status == OrderStatus.Deleted;

            void Update(IOrder s, PluginOrder pluginOrder)
            {
                // Must run before FrontOrder is replaced, since the comparison needs the previous
                // item statuses.
                CompareCompletedOrderItems(pluginOrder.FrontOrder, s);

                pluginOrder.FrontOrder = s;
                _logger.LogInformation($"Order #{s.Number} ({s.Id}), table #{s.Tables?.FirstOrDefault()?.Number} updated. OpenOrders({_openOrders.Count}).");
            }

            void Add(IOrder y)
            {
                _openOrders.TryAdd(y.Id, new PluginOrder(y));
                _favouriteTables.AddTableToPreferredPositions(y);
                _logger.LogInformation($"Order #{y.Number} ({y.Id}), table #{y.Tables?.FirstOrDefault()?.Number} added. OpenOrders({_openOrders.Count}).");
            }

            // Picks items that are done in the new order and whose id matched a non-done item in
            // the old one. Example: item A was cooking and is now done, so it is sent; item B was
            // already done, so it is skipped; a new item C that arrives already done is also
            // skipped because it has no old counterpart. The notifier is called on every update,
            // even with an empty list.
            void CompareCompletedOrderItems(IOrder oldOrder, IOrder x)
            {
                var completedOrderItems = x.Items.Where(newItem => newItem.Status == OrderItemStatus.Done)
                    .Where(completedItem => oldOrder.Items.Any(oldItem =>
                        oldItem.Id == completedItem.Id && oldItem.Status != OrderItemStatus.Done));

                _mobileNotifications.SendDishesReady(completedOrderItems.OfType<IOrderCookingItem>().ToList(), x);
            }
        }

        public void TryRemove(Guid id)
        {
            if (_openOrders.TryRemove(id, out var pluginOrder))
                _logger.LogInformation($"Order #{pluginOrder.FrontOrder.Number}, id='{id}' removed. OpenOrders({_openOrders.Count}).");
        }

        public PluginOrder Find(Guid orderId)
        {
            // Unlike TryFind, a missing id throws OrderNotFoundException instead of returning
            // false.
            if(!_openOrders.TryGetValue(orderId, out var pluginOrder))
                throw new OrderNotFoundException(orderId);

            return pluginOrder;
        }

        public bool TryFind(Guid orderId, out PluginOrder pluginOrder)
        {
            return _openOrders.TryGetValue(orderId, out pluginOrder);
        }

        public class Service : BackgroundService
        {
            private readonly IOrderCache _orderCache;
            private readonly IOperationService _operations;
            private readonly WaiterServerConfig _settings;

            private readonly ILogger<Service> _logger = LogHost.GetLogger<Service>();

            public Service(
                IOrderCache orderCache,
                IOperationService operations,
                IOptions<WaiterServerConfig> options)
            {
                _orderCache = orderCache;
                _operations = operations;
                _settings = options.Value;
            }

            /// <summary>
            /// Loads all current orders on a worker thread before calling base.StartAsync, so
            /// ExecuteAsync only starts once the cache is filled. The same add/update/remove rules
            /// apply, so closed or waiterless orders never enter the cache.
            /// </summary>
            public override Task StartAsync(CancellationToken cancellationToken)
            {
                return Task.Run(Task () =>
                {
                    foreach (var order in _operations.GetOrders())
                    {
                        _orderCache.AddUpdateRemoveOrder(order);
                    }

                    _logger.LogInformation("Order cache initialized.");
                    return base.StartAsync(cancellationToken);
                }, cancellationToken);
            }

            protected override async Task ExecuteAsync(CancellationToken stoppingToken)
            {
                // Without a multi-cash-register configuration or the tracking flag, the method
                // returns at once and no pruning happens.
                if (_operations.IsMultiCashRegisterConfiguration() || _settings.TrackNonExistentOrdersInCache)
                {
                    _logger.LogInformation("Tracking non-existing orders in cache.");
                    try
                    {
                        while (!stoppingToken.IsCancellationRequested)
                        {
                            UpdateOpenOrders();
                            // Cancelling the token ends the delay with TaskCanceledException,
                            // which is swallowed only when shutdown was requested.
                            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken).ConfigureAwait(false);
                        }
                    }
                    catch (TaskCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                    }
                }
            }

            private void UpdateOpenOrders()
            {
                foreach (var order in _orderCache.Orders)
                {
                    // An order the host no longer returns is dropped from the cache.
                    if (_operations.TryGetOrderById(order.Id) == null)
                        _orderCache.TryRemove(order.Id);
                }
            }
        }
    }
}
