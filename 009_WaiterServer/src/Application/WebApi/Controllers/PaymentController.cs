/*
 * Serves payment actions over HTTP. Each action resolves the order from the order cache and
 * delegates to the payment handler, adding the current user's credentials for changes. Reads
 * return JSON or plain text, and changes return 204 No Content.
 */
using System.Threading.Tasks;
using Nancy;
using WaiterServer.Application.OrderPayment;
using WaiterServer.Infrastructure.HttpHost.NancyExtensions;
using WaiterServer.Infrastructure.Orders;
using System;
using Waiter.Shared.Dto;

namespace WaiterServer.Application.WebApi.Controllers
{
    public class PaymentController : PluginController
    {
        private readonly IOrderCache _ordersCache;
        private readonly IPaymentHandler _paymentHandler;

        public PaymentController(IOrderCache ordersCache, IPaymentHandler paymentHandler)
        {
            _ordersCache = ordersCache;
            _paymentHandler = paymentHandler;
        }

        public Task<Response> GetOrderForPayment(Guid orderId)
        {
            var order = _ordersCache.Find(orderId);
            return AsJson(_paymentHandler.GetPaymentForOrder(order)).AsTask();
        }

        /// <summary>
        /// The order id is taken from the request body here, while SavePaymentData takes it from
        /// the route.
        /// </summary>
        public Task<Response> PayOrder(OrderPaymentDataRequestDto dto)
        {
            var order = _ordersCache.Find(dto.OrderId);
            _paymentHandler.PayOrder(order, Context.CurrentUser.GetCredentials(), dto);
            return NoContent().AsTask();
        }

        public Task<Response> SavePaymentData(Guid orderId, OrderPaymentDataRequestDto dto)
        {
            var order = _ordersCache.Find(orderId);
            _paymentHandler.SaveOrderPayment(order, Context.CurrentUser.GetCredentials(), dto);
            return NoContent().AsTask();
        }

        public Task<Response> GetSbpPaymentUrl(Guid orderId)
        {
            var order = _ordersCache.Find(orderId);
            // The SBP payment URI is sent as its string form in a text/plain body.
            return AsText(_paymentHandler.GetSbpPaymentUri(order).ToString()).AsTask();
        }
    }
}
