/*
 * Exception raised for an order that holds more than one SBP payment item; its message includes
 * the order id.
 */
using System;

namespace WaiterServer.Application.OrderPayment.Exceptions
{
    public class MoreThanOneSbpPaymentItemException : Exception
    {
        public MoreThanOneSbpPaymentItemException(Guid orderId)
            : base($"Order {orderId} has more than one Sbp payment item.") {}
    }
}
