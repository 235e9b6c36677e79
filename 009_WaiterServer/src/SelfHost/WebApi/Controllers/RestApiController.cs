/*
 * Base for the API controllers. It exposes the request principal as IFrontUserPrincipal and wraps
 * result construction, so an action can return not found, bad request, no content, forbid or a
 * general problem with a status code. Each helper passes the controller itself into the result
 * object, and the string-detail overloads are the ones the other overloads funnel into.
 */
using System;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using WaiterServer.SelfHost.WebApi.Attributes;
using WaiterServer.SelfHost.WebApi.Middlewares.Security;
using WaiterServer.SelfHost.WebApi.StatusCodeResults;

namespace WaiterServer.SelfHost.WebApi.Controllers
{
    [FrontUserAuthorize]
    public abstract class RestApiController : ApiController
    {
        /// <summary>
        /// Hides ApiController.User behind an explicit cast, so a principal of any other type
        /// throws InvalidCastException on access instead of yielding null.
        /// </summary>
        protected new IFrontUserPrincipal User => (IFrontUserPrincipal)base.User;

        #region NotFoundResult

        protected NotFoundProblemResult OrderNotFound(Guid id)
        {
            var detail = $"Order with id {id} not found.";
            return NotFound(detail);
        }

        #endregion

        #region NoContentResult

        protected NoContentResult NoContent()
        {
            return new NoContentResult(this);
        }

        #endregion

        #region Forbid

        protected ForbidResult Forbid()
        {
            return new ForbidResult(this);
        }

        #endregion

        #region Not found

        protected NotFoundProblemResult NotFound()
        {
            // The named argument selects the string overload; a bare NotFound() here would bind to
            // this same parameterless method and recurse.
            return NotFound(detail: null);
        }

        protected NotFoundProblemResult NotFound(string? detail = null)
        {
            return new NotFoundProblemResult(this, detail);
        }

        #endregion

        #region Bad request

        protected BadRequestProblemResult EmptyBody()
        {
            return BadRequest("Request body cannot be empty.");
        }

        protected BadRequestProblemResult BadRequest(ModelStateDictionary modelState)
        {
            // Flattens every error of every model-state entry and joins their messages with a bare
            // comma, e.g. "Name is required" and "Price must be positive" become "Name is
            // required,Price must be positive"; an empty model state gives an empty detail.
            var detail = string.Join(",",
                                     modelState.Values.SelectMany(x => x.Errors).Select(x => x.ErrorMessage));
            return BadRequest(detail);
        }

        protected BadRequestProblemResult BadRequest(string detail)
        {
            return new BadRequestProblemResult(this, detail);
        }

        #endregion

        #region Problem

        protected ProblemResult Problem(ModelStateDictionary modelState, HttpStatusCode statusCode)
        {
            // Same flattening as BadRequest(ModelStateDictionary), but the caller picks the status
            // code and the title is fixed.
            var detail = string.Join(",",
                                     modelState.Values.SelectMany(x => x.Errors).Select(x => x.ErrorMessage));
            return Problem(statusCode, detail, title: "One or more validation errors occured.");
        }

        protected ProblemResult Problem(
            HttpStatusCode statusCode,
            string? detail = null,
            string? instance = null,
            string? title = null,
            string? type = null
        )
        {
            return new ProblemResult(statusCode, this, detail, instance, title, type);
        }

        #endregion
    }
}
