/*
 * Checks the data-annotation attributes placed on an action's own parameters before the action
 * runs. Each failing attribute adds an error to the request's ModelState. If ModelState then holds
 * any error, including errors recorded earlier by model binding, a 400 ProblemDetails listing the
 * messages per key is assigned as the response, which stops the action from running.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Web.Http.ModelBinding;
using Arbus.Network;

namespace WaiterServer.SelfHost.WebApi.Filters
{
    public class ActionParametersValidationFilter : ActionFilterAttribute
    {
        public override Task OnActionExecutingAsync(HttpActionContext actionContext, CancellationToken cancellationToken)
        {
            var modelState = ValidateModelState(actionContext);

            if (!modelState.IsValid)
            {
                CreateInvalidModelStateResponse(actionContext, modelState);
            }
            
            return base.OnActionExecutingAsync(actionContext, cancellationToken);
        }

        private static ModelStateDictionary ValidateModelState(HttpActionContext actionContext)
        {
            // Only a reflected descriptor exposes MethodInfo; for other descriptors the existing
            // ModelState is returned with no attribute checks.
            if (!(actionContext.ActionDescriptor is ReflectedHttpActionDescriptor actionDescriptor))
                return actionContext.ModelState;

            foreach (var parameter in actionDescriptor.MethodInfo.GetParameters())
            {
                // A parameter missing from ActionArguments is validated as null, so a Required
                // attribute on it reports an error.
                var argument = actionContext.ActionArguments.TryGetValue(parameter.Name, out var arg) ? arg : null;

                EvaluateValidationAttributes(parameter, argument, actionContext.ModelState);
            }

            return actionContext.ModelState;
        }

        private static void EvaluateValidationAttributes(
            System.Reflection.ParameterInfo parameter, object argument, ModelStateDictionary modelState)
        {
            foreach (var customAttributeData in parameter.CustomAttributes)
            {
                // CustomAttributes lists every attribute on the parameter, and those that are not
                // validation attributes are skipped.
                if (!(parameter.GetCustomAttribute(customAttributeData.AttributeType) is ValidationAttribute validationAttribute)) continue;

                if (!validationAttribute.IsValid(argument))
                {
                    // The error is keyed by the parameter name, and that name is also passed into
                    // the formatted message.
                    modelState.AddModelError(parameter.Name, validationAttribute.FormatErrorMessage(parameter.Name));
                }
            }
        }

        private static void CreateInvalidModelStateResponse(HttpActionContext actionContext, ModelStateDictionary modelState)
        {
            // Keys without errors are dropped, and each remaining key maps to the list of its
            // messages.
            var errors = modelState
                .Where(x => x.Value.Errors.Any())
                .ToDictionary(
                    x => x.Key,
                    x => x.Value.Errors.Select(error => error.ErrorMessage).ToList());

            // Type and Detail stay unset; the per-parameter messages travel in the "errors"
            // extension instead.
            actionContext.Response = actionContext.Request.CreateResponse(
                HttpStatusCode.BadRequest,
                new ProblemDetails
                {
                    Title = "One or more validation errors occurred.",
                    Instance = actionContext.Request.RequestUri.PathAndQuery,
                    Extensions =
                    {
                        ["errors"] = errors
                    }
                });
        }
    }
}
