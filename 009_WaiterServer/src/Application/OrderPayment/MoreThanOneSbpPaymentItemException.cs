/*
 * Raised when an order holds several SBP payment items, so no link is chosen.
 */
using System;

namespace WaiterServer.Application.OrderPayment
{
	public class MoreThanOneSbpPaymentItemException : Exception
	{
		public MoreThanOneSbpPaymentItemException(Guid orderId)
			: base($"Order {orderId} has more than one Sbp payment item.") { }
	}
}
