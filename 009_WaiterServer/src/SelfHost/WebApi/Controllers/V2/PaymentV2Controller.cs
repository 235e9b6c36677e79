/*
 * Returns the payment checkouts for an order together with those of every order linked to it, as
 * one list.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Http;
using Brarovo.Front.Api;
using WaiterServer.Application.OrderPayment.Extensions;
using WaiterServer.Application.OrderPayment.Handlers;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure.Orders;
using WaiterServer.SelfHost.WebApi.Attributes;
using WaiterServer.SelfHost.WebApi.Middlewares.Security;
using Nancy.Extensions;
using Waiter.Shared.Domain.OrderPaymentAggregate;

namespace WaiterServer.SelfHost.WebApi.Controllers.V2
{
    [RoutePrefix("api/v2/orders/{orderId:guid}/payment")]
    public partial class PaymentV2Controller : RestApiController
    {
        private readonly IOrderRepository _orderRepository;
        private readonly IPaymentHandler _paymentHandler;

        public PaymentV2Controller(
            IOperationService operationService,
            IOrderRepository orderRepository, 
            IPaymentHandler paymentHandler)
        {
            _operationService = operationService;
            _orderRepository = orderRepository;
            _paymentHandler = paymentHandler;
        }

        [HttpGet]
        [Route("checkout")]
        public IHttpActionResult GetCheckout([Required] Guid orderId)
        {
            var initialOrder = _orderRepository.TryGet(orderId);
            // A missing initial order yields a 404 problem result naming the id.
            if (initialOrder == null)
                return OrderNotFound(orderId);

            var initialOrderCheckout = _paymentHandler.GetOrderCheckout(initialOrder);
            var linkedOrders = _operationService.GetAllLinkedOrders(initialOrder.FrontOrder);
            // Linked orders the repository cannot find come back null from TryGet and are dropped
            // by OfType, so they contribute no checkout.
            var linkedOrderCheckouts = linkedOrders
                .Select(_orderRepository.TryGet)
                .OfType<PluginOrder>()
                .Select(_paymentHandler.GetOrderCheckout);

            // Sorting by order number sets the response order, and collapsing by order id stops
            // the initial order appearing twice when it is also among its linked orders; e.g.
            // order 12 linked to 12 and 15 gives one checkout each for 12 and 15.
            var checkoutResult = linkedOrderCheckouts
                .Concat(new[] { initialOrderCheckout })
                .OrderBy(x => x.OrderNumber)
                .DistinctBy(x => x.OrderId);

            return Ok(checkoutResult);
        }
    }
}
