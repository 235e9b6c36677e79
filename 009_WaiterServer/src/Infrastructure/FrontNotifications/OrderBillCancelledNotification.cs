/*
 * Reacts to the front's bill-cancelled event by deleting the payment items kept in that order's
 * external data. Subscribe, overridden from the base class, wires OrderBillCancelled to Handle.
 * Handle looks the order up in the repository and, when found, RemovePaymentItems deletes the
 * items only if the external data holds any, acting under credentials from AuthenticateGod.
 */
using System;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.OrderPayment.Handlers;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.Infrastructure.FrontNotifications
{
    public class OrderBillCancelledNotification : FrontNotification
    {
        private readonly IOrderRepository orderRepository;
        private readonly IPaymentHandler _paymentHandler;
        private readonly IOperationService _operations;
        /// <summary>
        /// The new modifier hides any inherited _logger, so every log call in this class goes
        /// through this instance.
        /// </summary>
        private new readonly ILogger _logger = LogHost.GetLogger<OrderBillCancelledNotification>();

        public OrderBillCancelledNotification(
            IOrderRepository orderRepository,
            IPaymentHandler paymentHandler,
            IOperationService operations,
            INotificationService notifications) : base(notifications)
        {
            this.orderRepository = orderRepository;
            _paymentHandler = paymentHandler;
            _operations = operations;
        }

        protected override IDisposable Subscribe(INotificationService notificationService)
        {
            // Returns the subscription handle; disposing it stops further events from reaching
            // Handle.
            return notificationService.OrderBillCancelled.Subscribe(Handle);
        }

        /// <summary>
        /// The tuple carries the front order and a user, but only the order's Id is read.
        /// Exceptions from lookup or deletion are caught and logged here instead of reaching the
        /// observable.
        /// </summary>
        public void Handle((Brarovo.Front.Api.Data.Orders.IOrder, Brarovo.Front.Api.Data.Security.IUser) parameter)
        {
            try
            {
                _logger.LogInformation($"Handle {nameof(OrderBillCancelledNotification)} Order {parameter.Item1.Id}");
                PluginOrder order = orderRepository.TryGet(parameter.Item1.Id);
                // When TryGet returns null, handling ends with nothing removed.
                if (order != null)
                {
                    RemovePaymentItems(order);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to handle notification");
            }
        }

        private void RemovePaymentItems(PluginOrder order)
        {
            _logger.LogInformation("Start removing payment items from external data");

            // Deletion runs only when at least one payment item is read from the front order's
            // external data; with zero items no delete call is made.
            if (_paymentHandler.GetOrderPaymentItemsFromExternalData(order.FrontOrder).Count > 0)
            {
                // Acts under AuthenticateGod credentials; the user from the notification tuple
                // plays no part.
                _paymentHandler.DeletePaymentItems(order, _operations, _operations.AuthenticateGod());
            }
        }
    }
}
