/*
 * Exposes an anonymous POST endpoint for plugin authentication whose action body returns an empty
 * 200 OK.
 */
using System.ComponentModel.DataAnnotations;
using System.Web.Http;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1;

public class PluginAuthenticationController : RestApiController
{
    [Route("api/v1/authenticatePlugin")]
    [HttpPost]
    [AllowAnonymous]
    public IHttpActionResult AuthenticatePlugin([Required] string token)
    {
        return Ok();
    }
}
