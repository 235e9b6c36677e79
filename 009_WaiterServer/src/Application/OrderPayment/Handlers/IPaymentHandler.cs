/*
 * Declares the waiter app's payment operations: paying an order and saving its payment from a
 * request, and replacing or deleting its payment items. It also covers preparing the front's
 * payment screen context, reading the checkout and the payment items taken from the order's
 * external data, and the SBP link and logo. The PaymentHandler part below supplies its operation
 * service field.
 */
using System.Collections.Generic;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.OperationContexts;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Network.DTO;
using WaiterServer.Domain.Models;

namespace WaiterServer.Application.OrderPayment.Handlers
{
    /// <summary>
    /// Pays orders from the waiter's app: the payment items it saves on the order, the checkout it
    /// shows and the SBP link and logo.
    /// </summary>
    public interface IPaymentHandler
    {
        void PayOrder(PluginOrder order, ICredentials credentials, OrderPaymentDataRequestDto payment);
        void ReplacePaymentItems(PluginOrder order, IOperationService operations, ICredentials credentials, IReadOnlyList<PaymentItem> paymentItems);
        void DeletePaymentItems(PluginOrder order, IOperationService operations, ICredentials credentials);
        void SaveOrderPayment(PluginOrder pluginOrder, ICredentials credentials, OrderPaymentDataRequestDto payment);
        void PrepareNavigatingToPaymentScreenContext(IOrder order, INavigatingToPaymentScreenOperationContext context);
        OrderCheckout GetOrderCheckout(PluginOrder order);
        List<PaymentItem> GetOrderPaymentItemsFromExternalData(IOrder order);
        string GetSbpPaymentUri(IOrder order);
        string GetSbpPaymentLogo();
    }

    public partial class PaymentHandler
    {
        /// <summary>
        /// The field is protected, so classes deriving from PaymentHandler use the same front
        /// operation service.
        /// </summary>
        protected readonly IOperationService _operations;
    }
}
