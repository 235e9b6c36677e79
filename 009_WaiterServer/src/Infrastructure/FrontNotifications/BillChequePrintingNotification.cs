/*
 * Answers the front's bill cheque printing request by building a guest bill for a cached order.
 * Handle looks the order up in the repository and returns null when it is absent. Otherwise
 * CreateGuestBill asks the payment handler for the payment items derived from the front order's
 * external data. It then passes them with the order to GuestBillChequeFactory.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using WaiterServer.Application.Integrations.Card5;
using WaiterServer.Application.OrderPayment.Handlers;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.Infrastructure.FrontNotifications {
	public class BillChequePrintingNotification : FrontNotification {
		private readonly ILogger<BillChequePrintingNotification> _logger;
		private readonly IPaymentHandler _paymentHandler;
		private readonly IOrderRepository _orders;

		public BillChequePrintingNotification(IPaymentHandler paymentHandler, IOrderRepository orderCache, INotificationService notifications) : base(notifications) {
			_paymentHandler = paymentHandler;
			_orders = orderCache;
			_logger = LogHost.GetLogger<BillChequePrintingNotification>();
		}

		protected override IDisposable Subscribe(INotificationService notificationService) {
			return notificationService.BillChequePrinting.Subscribe(Handle);
		}

		/// <summary>
		/// Returns null both for an unknown order and for any exception, so the front gets no bill
		/// cheque rather than an error.
		/// </summary>
		private BillCheque Handle(Guid orderId) {
			try {
				var order = _orders.TryGet(orderId);
				if(order == null) {
					_logger.LogInformation("Order {Id} does not exists.", orderId);
					return null;
				}

				return CreateGuestBill(order);
			} catch(Exception e) {
				_logger.LogError(e, "Failed to handle notification");
				return null;
			}
		}

		private BillCheque CreateGuestBill(PluginOrder order) {
			_logger.LogInformation("Print guest bill for order {Id}.", order.Id);
			return GuestBillChequeFactory.Create(order, _paymentHandler.GetOrderPaymentItemsFromExternalData(order.FrontOrder));
		}
	}
}
