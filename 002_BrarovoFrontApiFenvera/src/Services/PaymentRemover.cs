/*
 * Removes the payment whose type name matches the configured payment name from an order,
 * committing the change with admin credentials. It first tries a plain payment delete and, if that
 * throws, an external payment delete. This pair is repeated once more, so at most four attempts
 * are made. It stops at the first success or as soon as no matching payment remains.
 */
using System;
using System.Linq;

using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Fenvera.Core;

namespace Brarovo.Front.Api.Fenvera.Services
{
    class PaymentRemover
    {
        public void RemovePaymentFromOrder(Guid orderId, IOperationService operationService)
        {
            var count = 0;

            // Runs two rounds, and each round makes both delete attempts before looping.
            while (count < 2)
            {
                count++;

                // This read through PluginContext.Operations is only used to log the current
                // payments; the edits below use the passed operationService.
                var order = PluginContext.Operations.GetOrderById(orderId);
                foreach (var item in order.Payments)
                {
                    PluginContext.Log.Info($"[PaymentRemover] payment item: {item.Type.Name}, {item.Sum}, {item.Status}");
                }

                try
                {
                    PluginContext.Log.Info("[PaymentRemover] 0 Попытка удаления заказа");

                    order = operationService.GetOrderById(orderId);
                    // The name match ignores case under the current culture, and only the first
                    // matching payment is removed.
                    var fenveraPayment = order.Payments.FirstOrDefault(p => p.Type.Name.Equals(StaticConfig.PaymentName, StringComparison.CurrentCultureIgnoreCase));
                    // break leaves the while loop, not just the try, so nothing more is attempted
                    // once no matching payment is left.
                    if (fenveraPayment == null) break;

                    var editSession = operationService.CreateEditSession();
                    editSession.DeletePaymentItem(fenveraPayment, order);
                    var credentials = operationService.AuthenticateByPin(Plugin.AdminPin);
                    operationService.SubmitChanges(editSession, credentials);

                    PluginContext.Log.Info("[PaymentRemover] Заказ успешно удалён");

                    // Success ends the whole loop.
                    break;
                }
                catch (Exception ex)
                {
                    // The error is only logged, and control falls through to the external-payment
                    // attempt.
                    PluginContext.Log.Error("[PaymentRemover] 0 Ошибка удаления заказа", ex);
                }

                try
                {
                    PluginContext.Log.Info("[PaymentRemover] 1 Попытка удаления заказа");

                    order = operationService.GetOrderById(orderId);
                    var fenveraPayment = order.Payments.FirstOrDefault(p => p.Type.Name.Equals(StaticConfig.PaymentName, StringComparison.CurrentCultureIgnoreCase));
                    if (fenveraPayment == null) break;

                    var editSession = operationService.CreateEditSession();

                    // Same lookup and commit as the first attempt, but deleting through the
                    // external-payment call.
                    editSession.DeleteExternalPaymentItem(fenveraPayment, order);

                    var credentials = operationService.AuthenticateByPin(Plugin.AdminPin);
                    operationService.SubmitChanges(editSession, credentials);

                    PluginContext.Log.Info("[PaymentRemover] Заказ успешно удалён");

                    break;
                }
                catch (Exception ex)
                {
                    // If this attempt also fails, the round ends and the while loop tries both
                    // deletes again.
                    PluginContext.Log.Error("[PaymentRemover] 1 Ошибка удаления заказа", ex);
                }
            }
        }
    }
}
