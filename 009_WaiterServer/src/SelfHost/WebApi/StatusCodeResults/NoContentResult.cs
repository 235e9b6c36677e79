/*
 * A 204 result with no body, built either from a request or from a controller that supplies it.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;

namespace WaiterServer.SelfHost.WebApi.StatusCodeResults
{
    public class NoContentResult : StatusCodeResult
    {
        private const HttpStatusCode _statusCode = HttpStatusCode.NoContent;

        public NoContentResult(HttpRequestMessage request) : base(_statusCode, request) { }
        public NoContentResult(ApiController controller) : base(_statusCode, controller) { }
    }
}
