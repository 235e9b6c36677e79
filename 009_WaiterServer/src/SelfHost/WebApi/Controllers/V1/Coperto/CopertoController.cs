/*
 * Serves GET api/v1/restaurant/coperto by returning the repository's current CopertoConfiguration
 * directly as the action's return value, so Web API serializes it itself instead of through an
 * IHttpActionResult.
 */
using System.Web.Http;
using WaiterServer.Infrastructure.Coperto;
using Waiter.Shared.Network.DTO;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Coperto;

[RoutePrefix("api/v1")]
public class CopertoController : RestApiController
{
    private readonly ICopertoRepository _copertoService;

    public CopertoController(ICopertoRepository copertoService)
    {
        _copertoService = copertoService;
    }

    [Route("restaurant/coperto")]
    [HttpGet]
    public CopertoConfiguration GetConfiguration()
    {
        return _copertoService.CopertoConfiguration;
    }
}
