/*
 * When an order is split across cash registers, copies the source order's loyalty user to each new
 * order. The handler does nothing unless the source order has both a binding and a user. Each new
 * order id is looked up and gets its own binding with that order's full sum; ids that cannot be
 * found are skipped. Errors are logged and not rethrown.
 */
using System;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Fenvera.Core.Store.Abstract;

namespace Brarovo.Front.Api.Fenvera.Handlers
{
    internal sealed class OrderSplittedByCashRegistersHandler : IDisposable
    {
        private readonly IOrderBindingService _bindingService;
        private readonly IDisposable _subscription;
        
        public OrderSplittedByCashRegistersHandler(IOrderBindingService bindingService)
        {
            _bindingService = bindingService;
            _subscription = PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OnOrderSplittedByCashRegisters);
        }

        private void OnOrderSplittedByCashRegisters((IOrder order, Guid[] newOrderIds, Data.Security.IUser user) obj)
        {
            try
            {
                // A source order with no binding is skipped before the user is looked up.
                if (_bindingService.GetBinding(obj.order.Id) == null)
                {
                    PluginContext.Log.Info($"[OrderSplittedByCashRegistersHandler] Нет привязки для заказа {obj.order.Id}, пропускаем обработку");
                    return;
                }

                var user = _bindingService.GetUser(obj.order.Id);
                
                if (user == null)
                {
                    PluginContext.Log.Info($"[OrderSplittedByCashRegistersHandler] Нет пользователя для заказа {obj.order.Id}, пропускаем обработку");
                    return;
                }

                foreach (var orderId in obj.newOrderIds)
                {
                    PluginContext.Log.Info($"[OrderSplittedByCashRegistersHandler] Копируем привязку для нового заказа {orderId} из заказа {obj.order.Id}");
                    // TryGetOrderById gives null for an unknown id, so that id is skipped and the
                    // loop goes on.
                    var newOrder = PluginContext.Operations.TryGetOrderById(orderId);
                    if (newOrder == null)
                    {
                        PluginContext.Log.Info($"[OrderSplittedByCashRegistersHandler] Не удалось найти новый заказ {orderId}, пропускаем обработку нового заказа");
                        continue;
                    }

                    // Each copy stores the new order's own FullSum, not the source sum; for
                    // example, a 1500 order split into 1000 and 500 gets bindings of 1000 and 500.
                    _bindingService.AddBinding(orderId, user, newOrder.FullSum);
                    PluginContext.Log.Info($"[OrderSplittedByCashRegistersHandler] Привязка для нового заказа {orderId} успешно создана");
                }
            }
            catch (Exception e)
            {
                // Exceptions are caught here, so a failed split leaves the earlier new orders
                // bound and the later ones unbound.
                PluginContext.Log.Error($"[OrderSplittedByCashRegistersHandler] Ошибка при обработке события разделения заказа по ФР", e);
            }
        }

        public void Dispose()
        {
            try
            {
                _subscription.Dispose();
            }
            catch
            {
                
            }
        }
    }
}
