/*
 * Sends a user back as negotiated content under a 403 status instead of 200, for logins whose
 * session is not open.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Results;
using Waiter.Shared.Domain.Users;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1
{
    public class ForbidUserLoginResult : OkNegotiatedContentResult<User>
    {
        public ForbidUserLoginResult(ApiController controller, User user) : base(user, controller)
        {
        }

        public override async Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            // The base result builds the 200 response and the serialized body first, and only then
            // is the status overwritten.
            var response = await base.ExecuteAsync(cancellationToken);
            SetStatusCode(response);
            return response;
        }

        private static void SetStatusCode(HttpResponseMessage response)
        {
            response.StatusCode = HttpStatusCode.Forbidden;
        }
    }
}
