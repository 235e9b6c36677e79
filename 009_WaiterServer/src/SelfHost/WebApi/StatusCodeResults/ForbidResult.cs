/*
 * A 403 result with no body, built either from a request or from a controller.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;

namespace WaiterServer.SelfHost.WebApi.StatusCodeResults
{
    public class ForbidResult : StatusCodeResult
    {
        private const HttpStatusCode _statusCode = HttpStatusCode.Forbidden;

        public ForbidResult(HttpRequestMessage request) : base(_statusCode, request) { }
        public ForbidResult(ApiController controller) : base(_statusCode, controller) { }
    }
}
