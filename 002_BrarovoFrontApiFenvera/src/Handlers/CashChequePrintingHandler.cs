/*
 * Adds a QR block after the cash cheque when an order has neither a bound loyalty user nor a
 * payment named exactly as configured. The constructor subscribes to cash cheque printing, and
 * Dispose ends the subscription. The QR link and the optional messages come from the shared QrLink
 * instance.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Brarovo.Front.Api.Fenvera.Core.Store.Abstract;

namespace Brarovo.Front.Api.Fenvera.Handlers
{
    internal sealed class CashChequePrintingHandler : IDisposable
    {
        private readonly IOrderBindingService _bindingService;
        private readonly string _paymentName;
        private readonly IDisposable _subscription;

        public CashChequePrintingHandler(IOrderBindingService bindingService, string paymentName)
        {
            _bindingService = bindingService;
            _paymentName = paymentName;
            _subscription = PluginContext.Notifications.CashChequePrinting.Subscribe(OnCashChequePrinting);
        }

        private CashCheque OnCashChequePrinting(Guid orderId)
        {
            var fenveraPayment = PluginContext.Operations.GetOrderById(orderId)
                .Payments.FirstOrDefault(p => p.Type.Name == _paymentName);

            // An order that already has a bound user or the matching payment gets an empty
            // CashCheque, which adds nothing to the print.
            if (_bindingService.GetUser(orderId) != null ||
                fenveraPayment != null)
            {
                return new CashCheque();
            }
            else
            {
                PluginContext.Log.Info($"[Plugin:OnCashChequePrinting] payment is null, user is null, printing qr...");
                try
                {
                    var cashcheque = new CashCheque();
                    cashcheque.AfterCheque = new XElement("doc");
                    // The QR block is framed by "_" lines. The before and after messages are added
                    // only when they are non-empty, and the qrcode element is always added.
                    cashcheque.AfterCheque.Add(new XElement("line", "_"));
                    if (!string.IsNullOrEmpty(QrLink.Instance.MessageBefore))
                    {
                        cashcheque.AfterCheque.Add(new XElement("center", QrLink.Instance.MessageBefore));
                    }

                    cashcheque.AfterCheque.Add(new XElement("qrcode", QrLink.Instance.Link));
                    if (!string.IsNullOrEmpty(QrLink.Instance.MessageAfter))
                    {
                        cashcheque.AfterCheque.Add(new XElement("center", QrLink.Instance.MessageAfter));
                    }

                    cashcheque.AfterCheque.Add(new XElement("line", "_"));

                    return cashcheque;
                }
                catch (Exception e)
                {
                    // A failure while building the block is logged and rethrown.
                    PluginContext.Log.Error("Ошибка qr кода", e);
                    throw;
                }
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
            }
        }
    }
}
