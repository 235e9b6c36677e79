/*
 * Prepares a cached order just before the front navigates to its payment screen. Handle looks the
 * order up by the front order's Id, skips unknown orders without logging, and logs any exception
 * instead of rethrowing. PrepareOrderForPayment first forces an update of the order through the
 * supplied operations. It then replaces the payment items with those derived from external data,
 * if there are any. Finally it lets the payment handler fill the navigation context.
 */
using System;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;
using WaiterServer.Application.Extensions;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Orders;
using WaiterServer.Application.OrderPayment.Handlers;

namespace WaiterServer.Infrastructure.FrontNotifications {
	public class NavigatingToPaymentScreenNotification : FrontNotification {
		private IOrderRepository _orderRepository;
		private IPaymentHandler _paymentHandler;
		private readonly ILogger<NavigatingToPaymentScreenNotification> _logger;

		public NavigatingToPaymentScreenNotification(IOrderRepository orderRepository, IPaymentHandler paymentHandler, INotificationService notifications) : base(notifications) {
			_orderRepository = orderRepository;
			_paymentHandler = paymentHandler;
			_logger = LogHost.GetLogger<NavigatingToPaymentScreenNotification>();
		}

		protected override IDisposable Subscribe(INotificationService notificationService) {
			return notificationService.NavigatingToPaymentScreen.Subscribe(Handle);
		}

		public void Handle((IOrder order, IPointOfSale pos, IOperationService operations, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) p) {
			try {
				_logger.LogInformation("Preparing order {Id} for payment", p.order.Id);
				var order = _orderRepository.TryGet(p.order.Id);
				if(order != null) PrepareOrderForPayment(order, p.operations, p.context);
			} catch(Exception e) {
				_logger.LogError(e, "Failed to handle notification");
			}
		}

		private void PrepareOrderForPayment(Domain.Models.PluginOrder order, IOperationService operations, INavigatingToPaymentScreenOperationContext context) {
			order.ForceUpdate(operations);

			var paymentItems = _paymentHandler.GetOrderPaymentItemsFromExternalData(order.FrontOrder);
			// Replacement runs under the credentials from AuthenticateGod and is skipped for an
			// empty list, so existing payment items stay as they are when external data yields
			// none.
			if(paymentItems.Count > 0) _paymentHandler.ReplacePaymentItems(order, operations, operations.AuthenticateGod(), paymentItems);

			_paymentHandler.PrepareNavigatingToPaymentScreenContext(order.FrontOrder, context);
		}
	}
}
