/*
 * Returns the role names of the user behind the caller's credentials.
 */
using System.Linq;
using System.Web.Http;
using Brarovo.Front.Api;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1;

[RoutePrefix("api/v1/user")]
public partial class UserController : RestApiController
{
    public UserController(IOperationService operationService)
    {
        _operationService = operationService;
    }

    [Route("roles")]
    [HttpGet]
    public IHttpActionResult GetUserRoles()
    {
        var user = _operationService.GetUser(User.Credentials);
        // Select is lazy, so the names are projected when the response is serialized rather than
        // here.
        var roles = _operationService.GetUserRoles(user).Select(x => x.Name);
        return Ok(roles);
    }
}
