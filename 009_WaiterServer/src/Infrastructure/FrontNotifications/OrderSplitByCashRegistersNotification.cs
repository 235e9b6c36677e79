/*
 * Logs the source order Id and the comma-separated Ids of the orders created when the front splits
 * an order by cash registers. It changes no state.
 */
using System;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.FrontNotifications {
	public class OrderSplitByCashRegistersNotification : FrontNotification {
		private readonly ILogger<OrderSplitByCashRegistersNotification> _logger = LogHost.GetLogger<OrderSplitByCashRegistersNotification>();

		public OrderSplitByCashRegistersNotification(INotificationService notifications) : base(notifications) { }

		protected override IDisposable Subscribe(INotificationService notificationService) {
			return notificationService.OrderSplittedByCashRegisters.Subscribe(Handle);
		}

		/// <summary>
		/// Item2 is the newOrders element of the tuple, and the user element is ignored. An empty
		/// array is logged as an empty list.
		/// </summary>
		private void Handle((IOrder sourceOrder, Guid[] newOrders, IUser user) parameter) {
			Handle(parameter.sourceOrder.Id, parameter.Item2);
		}

		private void Handle(Guid sourceOrder, Guid[] newOrders) {
			_logger.LogInformation("Order: {SourceOrder} was split by cash registers. New orders: {NewOrders}", sourceOrder, string.Join(", ", newOrders));
		}
	}
}
