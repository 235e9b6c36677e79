/*
 * Web API filter that admits a request only when three checks pass: the base authorization check,
 * a FrontUserPrincipal with an open session, and every flag in RequiredPermissions. A
 * FrontUserPrincipal that lacks the permissions gets 403 with an application/problem+json body
 * listing the required codes. All other rejections fall back to the base unauthorized response.
 */
using Arbus.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Controllers;
using Waiter.Shared.Domain.Users;
using Waiter.Shared.Resources;
using WaiterServer.SelfHost.WebApi.Middlewares.Security;

namespace WaiterServer.SelfHost.WebApi.Attributes
{
    public class FrontUserAuthorizeAttribute : AuthorizeAttribute
    {
        private const UserPermission _noRequiredPermissions = UserPermission.None;

        /// <summary>
        /// May combine several flags, and the user must hold all of them. Leaving it at None admits
        /// any open session.
        /// </summary>
        public UserPermission RequiredPermissions { get; set; }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            var authorized = base.IsAuthorized(actionContext);
            if (!authorized)
                return false;

            var userPrincipal = GetUserPrincipal(actionContext);
            // A principal of another type yields null, and the null-conditional comparison then
            // fails.
            return userPrincipal?.IsSessionOpen == true && UserHasRequiredPermissions(userPrincipal);
        }

        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            var userPrincipal = GetUserPrincipal(actionContext);

            // Lacking permissions gives 403 even when the base check or the session check also
            // failed. A principal that has the permissions but failed another check falls through
            // to the base response.
            if (userPrincipal != null && !UserHasRequiredPermissions(userPrincipal))
            {
                actionContext.Response = CreateForbiddenResponse(actionContext);
                return;
            }

            base.HandleUnauthorizedRequest(actionContext);
        }

        private static FrontUserPrincipal GetUserPrincipal(HttpActionContext actionContext)
        {
            return actionContext.ControllerContext.RequestContext.Principal as FrontUserPrincipal;
        }

        private bool UserHasRequiredPermissions(FrontUserPrincipal userPrincipal)
        {
            if (userPrincipal == null)
                return false;

            if (RequiredPermissions == _noRequiredPermissions)
                return true;

            // HasFlag requires every bit of the argument. For example, if A|B is required and the
            // user holds only A, the result is false.
            return userPrincipal.Permissions.HasFlag(RequiredPermissions);
        }

        private System.Net.Http.HttpResponseMessage CreateForbiddenResponse(HttpActionContext actionContext)
        {
            var requireCodes = GetRequiredPermissionsCodes();

            var responseProblemDetails = new ProblemDetails
            {
                Type = "NotEnoughPermissionsException",
                Detail = Translate.ContactYourManagerToGrantPermissions,
                Title = Translate.NotEnoughPermissions,
                Instance = actionContext.Request.RequestUri.PathAndQuery,
                Extensions = {{"Codes", string.Join(", ", requireCodes)}}
            };

            // The media type is replaced after the formatter writes the body, so clients see
            // problem+json rather than plain JSON.
            var responseMessage = actionContext.Request.CreateResponse<ProblemDetails>(HttpStatusCode.Forbidden, responseProblemDetails);
            responseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/problem+json");

            return responseMessage;
        }

        private List<Enum> GetRequiredPermissionsCodes()
        {
            // Lists each UserPermission value whose bits are all contained in RequiredPermissions.
            // For example, A|B yields A and B, which are then joined as "A, B".
            return Enum.GetValues(typeof(UserPermission))
                .Cast<Enum>()
                .Where(RequiredPermissions.HasFlag)
                .ToList();
        }
    }
}
