/*
 * Singleton in-memory store of kitchen orders keyed by Id, backed by a ConcurrentDictionary shared
 * across threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;

namespace WaiterServer.Infrastructure.KitchenOrders {
	[Singleton(typeof(IKitchenOrderRepository))]
	public class KitchenOrderRepository : IKitchenOrderRepository {
		private readonly ConcurrentDictionary<Guid, IKitchenOrder> _orders = new ConcurrentDictionary<Guid, IKitchenOrder>();

		public IReadOnlyList<IKitchenOrder> Orders => (IReadOnlyList<IKitchenOrder>) _orders.Values;

		public IKitchenOrder TryGet(Guid id) => _orders.TryGetValue(id, out var result) ? result : null;

		public void AddOrUpdate(IKitchenOrder order) {
			// GetOrAdd inserts a new order. For an existing Id, TryUpdate swaps in the new
			// instance only if the stored value is still the one just read.
			var added = _orders.GetOrAdd(order.Id, order);
			_orders.TryUpdate(order.Id, order, added);
		}

		public void Remove(Guid id) {
			_orders.TryRemove(id, out _);
		}
	}
}
