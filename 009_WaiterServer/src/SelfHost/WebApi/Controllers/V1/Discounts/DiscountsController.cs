/*
 * Handles GET api/v1/discounts by asking the injected discounts controller service for its list
 * and returning it as an OK result; the filtering and mapping happen inside that service.
 */
using System.Web.Http;
using Waiter.Shared.Domain;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Discounts;

[RoutePrefix("api/v1/discounts")]
public class DiscountsController : RestApiController
{
    private IDiscountsControllerService _controllerService;

    public DiscountsController(IDiscountsControllerService controllerService)
    {
        _controllerService = controllerService;
    }

    [Route("")]
    [HttpGet]
    public IHttpActionResult GetDiscounts()
    {
        IReadOnlyList<Discount> discounts = _controllerService.GetDiscounts();

        return Ok(discounts);
    }
}
