/*
 * Action result that answers with the given status code and a ProblemDetails body built from the
 * optional title, type, instance and detail strings. Any string that is not supplied stays null in
 * the body.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Results;
using Arbus.Network;

namespace WaiterServer.SelfHost.WebApi.StatusCodeResults
{
    public class ProblemResult : StatusCodeResult
    {
        private readonly HttpStatusCode _statusCode;
        private readonly string _detail;
        private readonly string _instance;
        private readonly string _title;
        private readonly string _type;

        public ProblemResult(
            HttpStatusCode statusCode,
            ApiController controller,
            string detail = null,
            string instance = null,
            string title = null,
            string type = null) : base(statusCode, controller)
        {
            // ExecuteAsync builds the response itself, so the status and body parts are kept in
            // these fields.
            _statusCode = statusCode;
            _detail = detail;
            _instance = instance;
            _title = title;
            _type = type;
        }

        public override Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            var problemDetails = new ProblemDetails
            {
                Title = _title,
                Type = _type,
                Instance = _instance,
                Detail = _detail
            };

            // Request comes from the controller given to the base constructor, and content
            // negotiation picks the configured JSON formatter.
            return Task.FromResult(Request.CreateResponse<ProblemDetails>(_statusCode, problemDetails));
        }
    }
}
