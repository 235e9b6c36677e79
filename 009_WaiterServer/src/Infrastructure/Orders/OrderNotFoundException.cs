/*
 * Exception whose message names the order id that was not found.
 */
using System;

namespace WaiterServer.Infrastructure.Orders;

internal class OrderNotFoundException : Exception
{
    public OrderNotFoundException(Guid orderId) : base($"Order {orderId} not found.")
    {
    }
}
