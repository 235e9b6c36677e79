/*
 * Raised when an order has no SBP payment item to build a link for.
 */
using System;

namespace WaiterServer.Application.OrderPayment
{
	public class NoSbpPaymentItemsException : Exception
	{
		public NoSbpPaymentItemsException(Guid orderId)
			: base($"Order {orderId} does not have any Sbp payment items.") { }
	}
}
