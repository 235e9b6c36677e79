using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using WaiterServer.Domain.Models;

namespace WaiterServer.Infrastructure.Orders
{
    /// <summary>
    /// Tracks the orders known to the plug-in.
    /// </summary>
    public interface IOrderRepository
    {
        IReadOnlyCollection<PluginOrder> Orders { get; }
        void Add(IOrder order);
        /// <summary>Stores the order's new snapshot; a closed or deleted order leaves the repository.</summary>
        void Update(IOrder order);
        void Remove(Guid id);
        /// <summary>
        /// Unlike TryGet, Get expects the order to exist.
        /// </summary>
        PluginOrder Get(Guid id);
        PluginOrder TryGet(Guid id);
        IEnumerable<PluginOrder> GetOrdersForUser(Guid userId);
        /// <summary>
        /// Returns only the user's recent orders, a subset of GetOrdersForUser.
        /// </summary>
        IEnumerable<PluginOrder> GetRecentOrdersForUser(Guid userId);
    }
}
