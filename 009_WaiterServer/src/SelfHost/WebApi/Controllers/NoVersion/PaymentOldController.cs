/*
 * Unversioned payment endpoints. Each loads an order from IOrderRepository by id and delegates to
 * IPaymentHandler: reading checkout data, paying, saving payment data, or getting an SBP payment
 * URL from the order's FrontOrder. Paying and saving also pass the caller's credentials from
 * User.Credentials. Which id is used depends on the endpoint: PayOrder reads it from the body,
 * while the others take it from the route.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Web.Http;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.OrderPayment.Handlers;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.SelfHost.WebApi.Controllers.NoVersion
{
    [RoutePrefix("api")]
    public class PaymentOldController : RestApiController
    {
        private IOrderRepository _ordersCache;
        private IPaymentHandler _paymentHandler;

        public PaymentOldController(
            IOrderRepository ordersCache,
            IPaymentHandler paymentHandler)
        {
            _ordersCache = ordersCache;
            _paymentHandler = paymentHandler;
        }

        [Route("op/orderpayproto/{orderId}/{token}")]
        [HttpGet]
        public Waiter.Shared.Domain.OrderPaymentAggregate.OrderCheckout GetOrderForPayment([Required] Guid orderId)
        {
            var order = _ordersCache.Get(orderId);
            return _paymentHandler.GetOrderCheckout(order);
        }

        [Route("op/payorder/{pin}")]
        [HttpPost]
        public IHttpActionResult PayOrder([Required] OrderPaymentDataRequestDto dto)
        {
            // The order comes from the body's OrderId, not from the route.
            var order = _ordersCache.Get(dto.OrderId);
            _paymentHandler.PayOrder(order, User.Credentials, dto);
            return NoContent();
        }

        [Route("op/orderpayproto/{orderId}")]
        [HttpPut]
        public IHttpActionResult SavePaymentData([Required] Guid orderId, [Required] OrderPaymentDataRequestDto dto)
        {
            // The order is selected by the route's orderId. The body's OrderId is not consulted
            // here.
            var order = _ordersCache.Get(orderId);
            _paymentHandler.SaveOrderPayment(order, User.Credentials, dto);
            return NoContent();
        }

        [HttpGet]
        [Route("v1/orders/{orderId}/payment/sbp-payment-url")]
        public IHttpActionResult GetSbpPaymentUrl([Required] Guid orderId)
        {
            PluginOrder pluginOrder = _ordersCache.Get(orderId);
            string uri = _paymentHandler.GetSbpPaymentUri(pluginOrder.FrontOrder);
            var response = Request.CreateResponse();
            // StringContent without a media type sends the URL as text/plain in UTF-8, not as
            // JSON.
            response.Content = new StringContent(uri.ToString());
            return ResponseMessage(response);
        }
    }
}
