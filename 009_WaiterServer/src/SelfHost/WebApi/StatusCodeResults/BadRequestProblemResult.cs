/*
 * A 400 ProblemResult with a fixed validation title and the caller's detail text; its type and
 * instance stay null.
 */
using System.Net;
using System.Web.Http;

namespace WaiterServer.SelfHost.WebApi.StatusCodeResults
{
    public class BadRequestProblemResult : ProblemResult
    {
        private const string _title = "One or more validation errors occured.";

        public BadRequestProblemResult(
            ApiController controller,
            string detail) : base(
            statusCode: HttpStatusCode.BadRequest,
            controller: controller,
            detail: detail,
            instance: null,
            title: _title,
            type: null)
        { }
    }
}
