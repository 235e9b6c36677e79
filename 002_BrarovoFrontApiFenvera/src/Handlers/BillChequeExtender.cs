/*
 * Adds a loyalty block to the printed bill (pre-cheque) for orders that have a bound user. The
 * constructor subscribes AddBillChequeExtensions to the bill printing notification, and disposing
 * the object ends that subscription. On each notification the method first reconciles the binding
 * sum when a matching payment exists. It then builds a local Order model and posts it to the
 * "precheck" endpoint. The reply is turned into printer markup: an optional message and QR code, a
 * page cut, and the server's own XML elements, all returned as the BeforeFooter of a BillCheque.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Fenvera.Core.Api;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Brarovo.Front.Api.Fenvera.Core.Store.Abstract;
using Brarovo.Front.Api.Fenvera.Models;
using Brarovo.Front.Api.Fenvera.Payment;

namespace Brarovo.Front.Api.Fenvera.Handlers
{
    /// <summary>
    /// Класс формирает инструкции для печати отчёта.
    /// </summary>
    public class BillChequeExtender : IDisposable
    {
        /// <summary>
        /// Handle returned by the BillChequePrinting subscription; disposing it stops further
        /// callbacks.
        /// </summary>
        private readonly IDisposable _subscription;
        
        /// <summary>
        /// Matched as a case-insensitive substring of payment type names, so "fenvera" matches a
        /// type named "Fenvera Bonus".
        /// </summary>
        private readonly string _paymentName;
        
        /// <summary>
        /// Unlike _paymentName, this name must equal the payment type name exactly, with case
        /// counted.
        /// </summary>
        private readonly string _certificatePaymentName;
        
        private readonly RestApi _client;

        private readonly IOrderBindingService _bindingService;

        private IOperationService _operationService;

        private INotificationService _notificationService;

        /// <summary>
        /// Конструктор
        /// </summary>
        public BillChequeExtender(
            string paymentName,
            string certificatePaymentName,
            IOperationService operationService,
            INotificationService notificationService,
            RestApi client,
            IOrderBindingService bindingService)
        {
            _paymentName = paymentName;
            _certificatePaymentName = certificatePaymentName;
            _operationService = operationService;
            _notificationService = notificationService;
            _client = client;
            _bindingService = bindingService;
            // Subscribing here makes the callback live as soon as construction returns; the
            // BillCheque the callback returns is the notification's result.
            _subscription = _notificationService.BillChequePrinting.Subscribe(AddBillChequeExtensions);
        }

        /// <summary>
        /// Выполняет добавление данных к печати счётав
        /// </summary>
        private BillCheque AddBillChequeExtensions(Guid orderId)
        {
            try
            {
                PluginContext.Log.Info("AddBillChequeExtensions");
                var order = _operationService.GetOrderById(orderId);
                var user = _bindingService.GetUser(orderId);
                // With no bound user no block is added, and the callback returns null instead of a
                // cheque.
                if (user is null)
                {
                    PluginContext.Log.Info("User is null");
                    return null;
                }
                
                if (order.Payments.Any(p => p.Type.Name.ToLower().Contains(_paymentName.ToLower())))
                {
                    try
                    {
                        var binding = _bindingService.GetBinding(orderId);
                        PluginContext.Log.Info($"[BillChequeExtender:AddBillChequeExtensions] Recived binding: " +
                                               $"sum {binding?.Sum}, isChange {binding?.IsChange} isPaymentAdded {binding?.PaymentAdded}, user {binding?.User?.UserId}");
                        // Reconciliation runs only when the stored sum differs from the current
                        // full sum. The ExternalPayment item is deleted in an edit session
                        // submitted under the admin PIN, and then the binding object's Sum takes
                        // the full sum.
                        if (binding != null &&
                            binding.Sum != order.FullSum)
                        {
                            var payment = order.Payments.FirstOrDefault(p =>
                                p.Type.Name.Equals(ExternalPayment.Name, StringComparison.CurrentCultureIgnoreCase));
                            if (payment != null)
                            {
                                var session = PluginContext.Operations.CreateEditSession();
                                session.DeleteExternalPaymentItem(payment, order);
                                var credentials = PluginContext.Operations.AuthenticateByPin(Plugin.AdminPin);
                                PluginContext.Operations.SubmitChanges(session, credentials);
                                PluginContext.Log.Info($"[BillChequeExtender:AddBillChequeExtensions] Change b.Sum from {binding.Sum} to {order.FullSum}");
                                binding.Sum = order.FullSum;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure in reconciliation is only logged, so the precheck is still
                        // built and printed.
                        PluginContext.Log.Error(e.ToString());
                    }
                }

                // Takes the first point of sale of the host terminal, or null if it has none.
                var pos = _operationService.GetHostTerminalPointsOfSale().FirstOrDefault();
                var certificatePayment =
                    order.Payments.FirstOrDefault(p => p.Type.Name == _certificatePaymentName);
                // For example, ResultSum 1000 with a 300 certificate payment gives 700; with no
                // certificate payment the value is the full 1000.
                var cert = order.ResultSum - (certificatePayment?.Sum ?? 0M);
                // OrderList is a new list that holds the order's items. Guests is cast directly,
                // so it must already be a List at runtime.
                var localorder = new Models.Order()
                {
                    Cashier = order.Cashier,
                    Guests = (List<IOrderGuestItem>)order.Guests,
                    OrderNumber = order.Number,
                    Sum = order.FullSum,
                    SumWithDiscount = order.ResultSum,
                    SumGiftCertificate = cert,
                    OrderList = order.Items.Select(item => item).ToList(),
                    PointOfSale = pos
                };
                localorder.Barcode = user.Barcode;

                // The response's Data is read for Link, Message and Xml.
                var response = _client.SendData<PreCheckResponse>(localorder, "precheck");
                
                var xml = new XElement("doc");

                // The centered message and QR code print only when the server returned a non-empty
                // link.
                if (!string.IsNullOrEmpty(response.Data.Link))
                {
                    xml.Add(content: new XElement(name: "pagecut"));
                    xml.Add(
                        content: new XElement(name: "center", content: response.Data.Message)
                    );
                    xml.Add(
                        // Add qrcode element
                        content: new XElement(
                            name: "qrcode",
                            content: response.Data.Link
                        )
                    );
                }

                // This page cut is always added, so the server's markup starts on a separate
                // section.
                xml.Add(content: new XElement(name: "pagecut"));

                // The root element of the returned XML is dropped and its child elements are
                // appended in order. Empty or malformed XML throws here and reaches the outer
                // catch.
                var data = XElement.Parse(response.Data.Xml);
                foreach (var element in data.Elements())
                {
                    xml.Add(element);
                }

                return new BillCheque
                {
                    BeforeFooter = xml
                };
            }
            catch (Exception e)
            {
                // The error is logged and then rethrown, so the caller of the notification sees
                // the failure.
                PluginContext.Log.Error("Ошибка формирования пречека", e);
                throw;
            }
        }

        /// <summary>
        /// Затронутые методами ресурсы
        /// <inheritdoc cref="IDisposable.Dispose" />
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                // Runs the same way whatever the value of disposing; only a RemotingException from
                // the subscription is swallowed.
                _subscription.Dispose();
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
            }
        }

        /// <summary>
        /// <inheritdoc cref="IDisposable.Dispose" />
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// <inheritdoc cref="object.Finalize" />
        /// </summary>
        ~BillChequeExtender()
        {
            // Because the finalizer also ends the subscription, an undisposed instance stops its
            // callback once it is collected.
            Dispose(false);
        }
    }
}
