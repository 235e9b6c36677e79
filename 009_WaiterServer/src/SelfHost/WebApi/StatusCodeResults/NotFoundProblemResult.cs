/*
 * A 404 ProblemResult titled "Not found" that carries the caller's detail text; its type and
 * instance stay null.
 */
using System.Net;
using System.Web.Http;

namespace WaiterServer.SelfHost.WebApi.StatusCodeResults
{
    public class NotFoundProblemResult : ProblemResult
    {
        private const string _title = "Not found";

        public NotFoundProblemResult(
            ApiController controller,
            string detail) : base(
            statusCode: HttpStatusCode.NotFound,
            controller: controller,
            detail: detail,
            instance: null,
            title: _title,
            type: null)
        { }
    }
}
