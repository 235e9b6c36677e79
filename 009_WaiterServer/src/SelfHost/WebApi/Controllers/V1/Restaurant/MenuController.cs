/*
 * Serves menu data from the menu provider: the whole menu, its date, product lookups by barcode or
 * id, and a trigger that refreshes the menu in the background.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Waiter.Shared.Domain.MenuAggregate;
using Waiter.Shared.Network.DTO;
using System.Web.Http;
using WaiterServer.Application.MenuService;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Restaurant;

[RoutePrefix("api/v1/restaurant/menu")]
public class MenuController : RestApiController
{
    private readonly IMenuProvider _menuProvider;

    public MenuController(IMenuProvider menuProvider)
    {
        _menuProvider = menuProvider;
    }

    [AllowAnonymous]
    [Route("")]
    [HttpGet]
    public Menu GetMenu()
    {
        // Anonymous callers get the full menu as the provider holds it at request time.
        return _menuProvider.Menu;
    }
    
    [Route("date")]
    [HttpGet]
    public MenuDateResponseDto GetMenuDate()
    {
        return new MenuDateResponseDto(_menuProvider.Menu.Date);
    }
    
    [Route("items")]
    [HttpGet]
    public IHttpActionResult GetItemByBarcode([Required] string barcode)
    {
        var product = _menuProvider.GetProductByBarcode(barcode);
        // An unknown barcode yields 404 with the barcode in the message, while a match returns
        // only the product id.
        if (product is null)
            return NotFound($"No product exists for barcode '{barcode}'");
        return Ok(product.Id);
    }

    [Route("product-description")]
    [HttpGet]
    public IHttpActionResult GetProductDescription([Required] Guid productId)
    {
        return Ok(_menuProvider.GetProductDescription(productId));
    }

    [AllowAnonymous]
    [Route("update")]
    [HttpPost]
    public IHttpActionResult UpdateMenu()
    {
        // A false result from the provider becomes 409 Conflict. Otherwise 204 is sent at once,
        // without waiting for the update.
        if (!_menuProvider.TryStartUpdateMenuInBackground())
        {
            return Conflict();
        }
        return NoContent();
    }
}
