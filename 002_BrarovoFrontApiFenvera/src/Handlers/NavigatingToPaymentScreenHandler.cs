/*
 * Runs when the cashier moves to the payment screen. It marks the order as in use and checks its
 * binding. If the binding is flagged as changed and its sum no longer equals the order's full sum,
 * the cashier is told to bind the card again. The loyalty payment is then removed, and the binding
 * is saved with PaymentAdded cleared.
 */
using System;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.Fenvera.Core.Store.Abstract;
using Brarovo.Front.Api.Fenvera.Core.WPF;
using Brarovo.Front.Api.Fenvera.Services;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Fenvera.Handlers
{
    internal sealed class NavigatingToPaymentScreenHandler : IDisposable
    {
        private readonly IDisposable _subscription;
        private readonly IOrderBindingService _bindingService;
        private readonly PaymentRemover _paymentRemover;

        public NavigatingToPaymentScreenHandler(IOrderBindingService bindingService, PaymentRemover paymentRemover)
        {
            _bindingService = bindingService;
            _paymentRemover = paymentRemover;
            // Only items 1, 3, 4 and 5 of the notification tuple are passed on, and item 2 is not
            // used.
            _subscription = PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(x =>
                OnNavigatingToPaymentScreen(x.Item1, x.Item3, x.Item4, x.Item5));
        }

        private void OnNavigatingToPaymentScreen(IOrder order,
            IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)
        {
            PluginContext.Log.Info($"[NavigatingToPaymentScreenHandler] on payment screen for order with id {order.Id}");
            _bindingService.SetOrderInUse(order.Id);
            var binding = _bindingService.GetBinding(order.Id);
            // Nothing happens for a missing binding, a binding not flagged IsChange, or one whose
            // sum still equals FullSum; for example, a stored 1000 with FullSum 1000 returns here.
            if (binding is null || !binding.IsChange || binding.Sum == order.FullSum)
            {
                PluginContext.Log.Info("[NavigatingToPaymentScreenHandler] binding is null or order is not changed");
                return;
            }

            PluginContext.Log.Info("[NavigatingToPaymentScreenHandler] order has been changed");
            OkWindow.Show("Оплата Brarovo.Front.Api.Fenvera была удалена, так как сумма заказа" + Environment.NewLine + "изменилась! Необходимо повторно привязать карту гостя.", "Fenvera");
            _bindingService.SetOrderInUse(order.Id);
            // The payment is removed through the operation service from the notification, and then
            // PaymentAdded is cleared and saved so the binding no longer claims a payment.
            _paymentRemover.RemovePaymentFromOrder(order.Id, os);
            binding.PaymentAdded = false;
            _bindingService.SaveBinding(order.Id, binding);
        }

        public void Dispose()
        {
            try
            {
                _subscription.Dispose();
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
            }
        }
    }
}
