/*
 * Serves payment steps for one order: checkout data, the SBP logo and two ways of splitting the
 * order. Actions that need the order fetch it from the repository first and return the
 * order-not-found result if it is missing. They then delegate to the payment handler or the split
 * service, passing the caller's credentials where the split needs them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Http;
using WaiterServer.Application.OrderPayment.Handlers;
using WaiterServer.Application.OrderPayment.Split;
using WaiterServer.Infrastructure.Orders;
using Waiter.Shared.Network.DTO;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1;

[RoutePrefix("api/v1/orders/{orderId:guid}/payment")]
public class PaymentV1Controller : RestApiController
{
    private readonly IOrderSplitService _orderSplitService;
    private readonly IPaymentHandler _paymentHandler;
    private readonly IOrderRepository _orderRepository;

    public PaymentV1Controller(IOrderSplitService orderSplitService,
        IPaymentHandler paymentHandler,
        IOrderRepository orderRepository)
    {
        _orderSplitService = orderSplitService;
        _paymentHandler = paymentHandler;
        _orderRepository = orderRepository;
    }

    [HttpGet]
    [Route("checkout")]
    public IHttpActionResult GetCheckout([Required] Guid orderId)
    {
        var order = _orderRepository.TryGet(orderId);
        if (order is null)
            return OrderNotFound(orderId);

        var orderCheckout = _paymentHandler.GetOrderCheckout(order);
        return Ok(orderCheckout);
    }

    [Route("sbp-logo")]
    [HttpGet]
    public IHttpActionResult GetSbpPaymentLogo()
    {
        // The logo comes straight from the payment handler, and no order lookup is made here.
        return Ok(_paymentHandler.GetSbpPaymentLogo());
    }

    [Route("split-by-guests")]
    [HttpPost]
    public IHttpActionResult SplitByGuests([Required] Guid orderId)
    {
        var order = _orderRepository.TryGet(orderId);
        if (order is null)
            return OrderNotFound(orderId);

        _orderSplitService.SplitByGuests(order, User.Credentials);
        // Replies with an empty 200, so the split result is not returned in the body.
        return Ok();
    }
    
    [Route("split-by-items")]
    [HttpPost]
    public IHttpActionResult SplitByItems([Required] Guid orderId,
        [Required] MoveOrderItemsRequestDto requestDto)
    {
        var order = _orderRepository.TryGet(orderId);
        if (order is null)
            return OrderNotFound(orderId);

        // A request without an Items list is passed on as an empty list, so the split service
        // never receives null here.
        _orderSplitService.SplitByItems(order, requestDto.Items ?? new List<Guid>(), User.Credentials);
        return Ok();
    }
}
