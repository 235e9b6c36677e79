/*
 * Returns the table layout for the caller as one TablesDTO, built from all sections in the
 * repository together with the tables IMyTables returns for the calling user's id.
 */
using System.Web.Http;
using WaiterServer.Application;
using WaiterServer.Application.Sections;
using Waiter.Shared.Network.DTO.Restaurant;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Restaurant;

[RoutePrefix("api/v1/restaurant")]
public class SectionsController : RestApiController
{
    private readonly IMyTables _myTables;
    private readonly ISectionsRepository _sectionsRepository;

    public SectionsController(IMyTables myTables, ISectionsRepository sectionsRepository)
    {
        _myTables = myTables;
        _sectionsRepository = sectionsRepository;
    }

    [Route("tables")]
    [HttpGet]
    public IHttpActionResult GetTables()
    {
        // Both parts are read per request, and nothing is cached in the controller.
        var tables = new TablesDTO(_sectionsRepository.GetSections(), _myTables.Get(User.Id));
        return Ok(tables);
    }
}
