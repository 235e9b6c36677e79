/*
 * Keeps a thread-safe, in-memory cache of open front orders, keyed by order id and wrapped in
 * PluginOrder. Update sends closed or deleted orders to Remove, refreshes cached ones in place and
 * passes unknown ones to Add, which rejects delivery, closed and deleted orders. Lookups by id
 * either throw or return null, and the user queries filter the cached values. Each change logs the
 * open-order count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Users;

namespace WaiterServer.Infrastructure.Orders
{
    [Singleton(typeof(IOrderRepository))]
    public class OrderRepository : IOrderRepository
    {
        private readonly IUserRepository _userRepository;
        private readonly ILogger<OrderRepository> _logger;
        private readonly ConcurrentDictionary<Guid, PluginOrder> _orders;

        public OrderRepository(IUserRepository userRepository)
        {
            _userRepository = userRepository;
            _logger = LogHost.GetLogger<OrderRepository>();
            _orders = new ConcurrentDictionary<Guid, PluginOrder>();
        }

        /// <summary>
        /// The cast depends on the runtime type of ConcurrentDictionary.Values, a point-in-time
        /// copy, so later adds and removals don't show in an already taken collection.
        /// </summary>
        public IReadOnlyCollection<PluginOrder> Orders => (IReadOnlyCollection<PluginOrder>)_orders.Values;

        public void Update(IOrder order)
        {
            if (OrderClosedOrDeleted(order))
            {
                Remove(order.Id);
            }
            else
            {
                UpdateOpenOrder(order);
            }
        }

        private void UpdateOpenOrder(IOrder order)
        {
            if (_orders.TryGetValue(order.Id, out var existingOrder))
            {
                // The cached wrapper is changed in place, so callers holding it see the new state
                // and the count is unchanged.
                existingOrder.SetFrontOrder(order, _userRepository);
                _logger.LogInformation("Open orders {OpenOrdersCount}. {OrderKind} {Number} {Id} updated.", 
                    _orders.Count, GetOrderKind(existingOrder), order.Number, order.Id);
            }
            else
            {
                // An unknown id goes through Add, which can still reject it, so Update on a
                // delivery order leaves the cache untouched.
                Add(order);
            }
        }

        public void Add(IOrder order)
        {
            if (order is IDeliveryOrder) return;
            PluginOrder pluginOrder;
            // If another caller already added the id, TryAdd returns false, the new wrapper is
            // dropped and nothing is logged.
            if (NeedToAdd(order) && _orders.TryAdd(order.Id, pluginOrder = new PluginOrder(order)))
            {
                _logger.LogInformation("Open orders {OpenOrdersCount}. {OrderKind} {Number} {Id} added.", 
                    _orders.Count, GetOrderKind(pluginOrder), order.Number, order.Id);
            }
        }

        private static bool NeedToAdd(IOrder order)
        {
            return !OrderClosedOrDeleted(order);
        }

        private static bool OrderClosedOrDeleted(IOrder order)
        {
            var orderStatus = order.Status;
            return orderStatus == OrderStatus.Closed || orderStatus == OrderStatus.Deleted;
        }

        public void Remove(Guid id)
        {
            // Removing an id that isn't cached does nothing and logs nothing.
            if (!_orders.TryRemove(id, out var removedOrder)) return;
            _logger.LogInformation("Open orders {OpenOrdersCount}. {OrderKind} {Number} {Id} removed.",
                _orders.Count, GetOrderKind(removedOrder), removedOrder.FrontOrder.Number, id);
        }

        private static string GetOrderKind(PluginOrder pluginOrder)
        {
            // Yields null when the wrapper has no Order, and that null is what gets logged.
            return pluginOrder.Order?.GetType()?.Name;
        }

        public PluginOrder Get(Guid orderId)
        {
            // Get throws OrderNotFoundException for an uncached id, while TryGet returns null
            // instead.
            if (!_orders.TryGetValue(orderId, out var pluginOrder))
            {
                throw new OrderNotFoundException(orderId);
            }

            return pluginOrder;
        }

        public PluginOrder TryGet(Guid orderId)
        {
            if (!_orders.TryGetValue(orderId, out var pluginOrder))
            {
                return null;
            }

            return pluginOrder;
        }

        public IEnumerable<PluginOrder> GetOrdersForUser(Guid userId)
        {
            // Orders with no waiter never match, because the null id differs from any userId.
            return Orders.Where(x => x.FrontOrder.Waiter?.Id == userId);
        }

        public IEnumerable<PluginOrder> GetRecentOrdersForUser(Guid userId)
        {
            // Only New orders count, and only when at least one item was entered by this user.
            return Orders.Where(x => x.FrontOrder.Status == OrderStatus.New && HasChangesByUser(x.FrontOrder, userId));
        }

        private static bool HasChangesByUser(IOrder order, Guid userId)
        {
            return order.Items.Any(x => x.Waiter?.Id == userId);
        }
    }
}
