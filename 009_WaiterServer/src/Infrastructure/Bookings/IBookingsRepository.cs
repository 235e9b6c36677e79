/*
 * Holds bookings as a read-only collection, updates them from front reserves, and looks up the
 * reserve for an order id.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Waiter.Shared.Domain;

namespace WaiterServer.Infrastructure.Bookings
{
    public interface IBookingsRepository
    {
        IReadOnlyCollection<Booking> Bookings { get; }
        void Update(IReserve frontReserve);
        IReserve TryGetByOrderId(Guid orderId);
    }
}
