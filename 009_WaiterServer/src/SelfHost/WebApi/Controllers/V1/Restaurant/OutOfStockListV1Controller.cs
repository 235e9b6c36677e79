/*
 * Reads and edits the restaurant's out-of-stock list through the front operation service. Each
 * edit first resolves the product by its route id. It then passes that product to the matching
 * stop-list operation, with null as the second argument and the caller's credentials.
 */
using System;
using System.Web.Http;
using Brarovo.Front.Api;
using Waiter.Shared.Domain.Food.OutOfStock;
using WaiterServer.Application.Extensions;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Restaurant;

[RoutePrefix("api/v1/restaurant")]
public partial class OutOfStockListV1Controller : RestApiController
{
    public OutOfStockListV1Controller(IOperationService operationService)
    {
        _operationService = operationService;
    }

    [Route("outofstocklist")]
    [HttpGet]
    public OutOfStockList GetOutOfStockList()
    {
        return _operationService.GetOutOfStockList();
    }

    /// <summary>
    /// Marked obsolete, this action serves the same list as the outofstocklist route.
    /// </summary>
    [Obsolete]
    [Route("stoplist")]
    [HttpGet]
    public OutOfStockList GetStopList()
    {
        return _operationService.GetOutOfStockList();
    }

    [Route("out-of-stock-list/{productId:guid}")]
    [HttpPost]
    public void AddProductToOutOfStockList(Guid productId)
    {
        var product = _operationService.GetProductById(productId);
        _operationService.AddProductToStopList(product, null, User.Credentials);
    }

    [Route("out-of-stock-list/{productId:guid}")]
    [HttpDelete]
    public void RemoveProductFromOutOfStockList(Guid productId)
    {
        var product = _operationService.GetProductById(productId);
        _operationService.RemoveProductFromStopList(product, null, User.Credentials);
    }

    [Route("out-of-stock-list/{productId:guid}")]
    [HttpPut]
    public void SetOutOfStockProductRemainingAmount(Guid productId, decimal amount)
    {
        var product = _operationService.GetProductById(productId);
        _operationService.SetStopListProductRemainingAmount(product, null, amount, User.Credentials);
    }
}
