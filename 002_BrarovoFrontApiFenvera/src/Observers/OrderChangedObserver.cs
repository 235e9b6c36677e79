/*
 * Watches order changes and routes each one to the store and binding services. A closed order is
 * submitted, and a deleted order or a newly created one in New status has its store order
 * returned. An update to an order still in New status may flag the binding as changed. The
 * constructor subscribes the observer itself, and Dispose ends that subscription.
 */
using System;
using Brarovo.Front.Api.Fenvera.Core.Store.Abstract;
using Brarovo.Front.Api.Fenvera.Services;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.Fenvera.Observers
{
    public class OrderChangedObserver : IObserver<EntityChangedEventArgs<IOrder>>, IDisposable
    {
        private readonly StoreOrderService _storeOrderService;
        private readonly SubmitOrderService _submitOrderService;
        private readonly IOrderBindingService _bindingService;
        private readonly IDisposable _subscription;

        public OrderChangedObserver(IOrderBindingService bindingService, StoreOrderService storeOrderService, SubmitOrderService submitOrderService)
        {
            _bindingService = bindingService;
            _storeOrderService = storeOrderService;
            _submitOrderService = submitOrderService;
            // Passing this subscribes the observer itself, so OnNext, OnError and OnCompleted
            // receive the order stream.
            _subscription = PluginContext.Notifications.OrderChanged.Subscribe(this);
        }

        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            try
            {
                var orderId = value.Entity.Id;
                var order = value.Entity;
                // Closed and Deleted are checked first and return at once, so the later branches
                // see only other statuses.
                if (order.Status == OrderStatus.Closed)
                {
                    // Если заказ закрыт полностью регистрируем чек печати.
                    _submitOrderService.SubmitOrder(orderId);
                    return;
                }
                if (order.Status == OrderStatus.Deleted)
                {
                    // Если заказ удалён то регистрируем возврат суммы покупки.
                    _storeOrderService.ReturnStoreOrder(orderId);
                    return;
                }
                
                // A newly created order in New status also gets ReturnStoreOrder, and processing
                // then continues to the checks below.
                if (value.EventType == EntityEventType.Created && order.Status == OrderStatus.New)
                {
                    _storeOrderService.ReturnStoreOrder(orderId);
                }
                
                // A Removed event stops here, so it never reaches the update check.
                if (value.EventType == EntityEventType.Removed ||
                    value.Entity.Status == OrderStatus.Closed)
                    return;

                // Only updates to orders still in New status can flag a sum change.
                if (value.EventType == EntityEventType.Updated && value.Entity.Status == OrderStatus.New)
                {
                    this.MarkOrderToRemovePaymentIfSumChanged(orderId, order);
                }
            }
            catch (Exception e)
            {
                // Any exception in the handlers is logged here and not rethrown, so later
                // notifications are still processed.
                PluginContext.Log.Error(string.Format("[OrderChangedObserver:OnNext] Error occurred while processing the subscription: {0}", e));
            }
        }

        /// <summary>
        /// Errors from the notification stream are ignored.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        /// <summary>
        /// Completion of the stream is ignored; only Dispose ends the subscription.
        /// </summary>
        public void OnCompleted()
        {
        }

        /// <summary>
        /// Runs only for bindings with PaymentAdded set. The first sum change sets IsChange, and
        /// every call then copies FullSum into the binding's Sum.
        /// </summary>
        private void MarkOrderToRemovePaymentIfSumChanged(Guid orderId, IOrder order)
        {
            try
            {
                var orderBinding = _bindingService.GetBinding(orderId);
                PluginContext.Log.Info($"[OrderChangedObserver:MarkOrderToRemovePaymentIfSumChanged] Recived {orderBinding}");
                if (orderBinding == null || !orderBinding.PaymentAdded)
                {
                    return;
                }

                // For example, a stored 1000 with IsChange false and an update to 1200 sets
                // IsChange and saves it. Sum then becomes 1200. A later update to 1300 only
                // changes Sum, since IsChange is already set.
                if (!orderBinding.IsChange && orderBinding.Sum != order.FullSum)
                {
                    PluginContext.Log.Info("[OrderChangedObserver:MarkOrderToRemovePaymentIfSumChanged] Сумма заказа изменилась, добавляем заказ в список для удаления платежа");
                    orderBinding.IsChange = true;
                    _bindingService.SaveBinding(orderId, orderBinding);
                }

                // This runs even when the sum did not change, so the binding is saved on every
                // qualifying update.
                orderBinding.Sum = order.FullSum;
                _bindingService.SaveBinding(orderId, orderBinding);
                PluginContext.Log.Info($"[OrderChangedObserver:MarkOrderToRemovePaymentIfSumChanged] Changed {orderBinding}");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
        
        public void Dispose()
        {
            try
            {
                // Any exception from unsubscribing is ignored.
                _subscription.Dispose();
            }
            catch
            {
                // ignored
            }
        }
    }
}
