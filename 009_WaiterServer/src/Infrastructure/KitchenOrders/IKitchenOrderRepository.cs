/*
 * Stores kitchen orders by id: lookup, insert or replace, and removal.
 */
using System;
using Brarovo.Front.Api.Data.Kitchen;

namespace WaiterServer.Infrastructure.KitchenOrders
{
    public interface IKitchenOrderRepository
    {
        IKitchenOrder TryGet(Guid id);
        void AddOrUpdate(IKitchenOrder order);
        void Remove(Guid id);
    }
}
