/*
 * Creates and queries orders through one service. Fast-food, additional and table orders are
 * created with the caller's credentials. Orders can be read in full, per user, as recent per user,
 * or by client card. Fast-food and table creation are logged, and each service result is returned
 * as it is.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Http;
using System.Web.Http.ModelBinding.Binders;
using Microsoft.Extensions.Logging;
using Waiter.Shared.Domain.Exceptions;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.SelfHost.WebApi.Controllers.V2.OrdersAggregate;

[RoutePrefix("api/v2/orders")]
public class OrdersV2Controller : RestApiController
{
    private readonly IOrdersControllerV2Service service;
    private readonly ILogger<OrdersV2Controller> _logger;

    public OrdersV2Controller(IOrdersControllerV2Service service)
    {
        this.service = service;
        _logger = LogHost.GetLogger<OrdersV2Controller>();
    }

    [Route("fastfood")]
    [HttpPost]
    public IHttpActionResult CreateFastFoodOrder([FromUri(BinderType = typeof(TypeConverterModelBinder))] Guid? orderTypeId = null, [FromUri(BinderType = typeof(TypeConverterModelBinder))] string orderName = null)
    {
        var order = service.CreateFastFoodOrder(orderTypeId, orderName, User.Credentials);
        LogOrderCreated(order);
        return Ok(order);
    }

    [Route("")]
    [HttpPost]
    public IHttpActionResult CreateAdditionalOrder([Required] Guid parentOrderTableId)
    {
        var order = service.CreateAdditionalOrder(parentOrderTableId, User.Credentials);
        // A null from the service becomes 404 with a parent-missing message.
        if (order == null)
            return NotFound("Parent order doesn't exists.");
        return Ok(order);
    }

    [Route("")]
    [HttpPost]
    public IHttpActionResult CreateTableOrder([Required] Waiter.Shared.Network.DTO.OrderCreation.OrderDto orderToCreate)
    {
        // Invalid model state is returned as 400 with the validation errors, before the service is
        // called.
        if (!ModelState.IsValid)
            return BadRequest(ModelState);
        
        var order = service.CreateOrder(orderToCreate, User.Credentials);
        LogOrderCreated(order);

        return Ok(order);
    }

    private void LogOrderCreated(Waiter.Shared.Domain.OrderAggregate.Order order)
    {
        _logger.LogInformation("Created {Order}.", order);
    }

    [Route("byClientCard/{clientCard}")]
    [HttpGet]
    public IHttpActionResult GetOrderByClientCard([Required] string clientCard)
    {
        var order = service.GetOrderByClientCard(clientCard, User.Id);

        // A missing order raises OrderForGuestNotFoundException instead of returning a not-found
        // result.
        if (order is null)
            throw new OrderForGuestNotFoundException(clientCard);

        return Ok(order);
    }

    [Route("")]
    [HttpGet]
    public IReadOnlyList<Waiter.Shared.Domain.OrderAggregate.Order> GetOrders()
    {
        return service.GetOrders();
    }

    /// <summary>
    /// This action shares the GET route with GetOrders. A request carrying a user query value
    /// selects this action, and one without it selects GetOrders.
    /// </summary>
    [Route("")]
    [HttpGet]
    public IReadOnlyList<Waiter.Shared.Domain.OrderAggregate.Order> GetOrdersForUser([Required] Guid user)
    {
        return service.GetOrdersForUser(user);
    }

    [Route("recent")]
    [HttpGet]
    public IReadOnlyList<Waiter.Shared.Domain.OrderAggregate.Order> GetRecentOrdersForUser([Required] Guid userId)
    {
        return service.GetRecentOrdersForUser(userId);
    }
}
