/*
 * Exception raised for an order that holds no SBP payment items; its message includes the order
 * id.
 */
using System;

namespace WaiterServer.Application.OrderPayment.Exceptions
{
    public class NoSbpPaymentItemsException : Exception
    {
        public NoSbpPaymentItemsException(Guid orderId)
            : base($"Order {orderId} does not have any Sbp payment items.") {}
    }
}
