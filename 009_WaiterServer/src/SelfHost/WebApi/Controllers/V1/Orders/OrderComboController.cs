/*
 * Handles combo edits within one order. Each action loads the order by the route's order id and
 * answers with the shared order-not-found result when the repository has none. Otherwise it builds
 * a fresh order editor for that order and the caller's credentials, applies a single change and
 * replies 204 No Content.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web.Http;
using WaiterServer.Application.Orders;
using WaiterServer.Infrastructure.Orders;
using Waiter.Shared.Domain.OrderAggregate;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Orders;

/// <summary>
/// The guid constraint means a non-guid order segment matches no route here instead of reaching an
/// action.
/// </summary>
[RoutePrefix("api/v1/orders/{orderId:guid}")]
public class OrderComboController : RestApiController
{
    private readonly IOrderEditorFactory _orderEditorFactory;
    private readonly IOrderRepository _orderRepository;
    
    public OrderComboController(IOrderEditorFactory orderEditorFactory, IOrderRepository orderRepository)
    {
        _orderEditorFactory = orderEditorFactory;
        _orderRepository = orderRepository;
    }

    [Route("guests/{guestId:guid}/combos")]
    [HttpPost]
    public IHttpActionResult AddCombo([Required] Guid orderId, [Required] Guid guestId,
        [Required] OrderCombo combo)
    {
        var order = TryGetOrder(orderId);
        if (order is null)
            return OrderNotFound(orderId);

        // An editor is created per call from the loaded order and credentials, and nothing is kept
        // between requests.
        _orderEditorFactory.Create(order, User.Credentials).AddCombo(guestId, combo);
        return NoContent();
    }
    
    [Route("combos/{comboId:guid}/amount")]
    [HttpPut]
    public IHttpActionResult SetOrderComboAmount([Required] Guid orderId, [Required] Guid comboId, [Required] int value)
    {
        var order = TryGetOrder(orderId);
        if (order is null)
            return OrderNotFound(orderId);

        _orderEditorFactory.Create(order, User.Credentials).SetOrderComboAmount(comboId, value);
        return NoContent();
    }
    
    [Route("combos/{comboId:guid}")]
    [HttpDelete]
    public IHttpActionResult DeleteOrderCombo([Required] Guid orderId, [Required] Guid comboId)
    {
        var order = TryGetOrder(orderId);
        if (order is null)
            return OrderNotFound(orderId);

        _orderEditorFactory.Create(order, User.Credentials).DeleteOrderCombo(comboId);
        return NoContent();
    }

    private Domain.Models.PluginOrder TryGetOrder(Guid orderId) => _orderRepository.TryGet(orderId);
}
