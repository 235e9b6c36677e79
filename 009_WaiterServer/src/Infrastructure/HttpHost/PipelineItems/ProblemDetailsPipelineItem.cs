/*
 * Turns an exception raised while handling a request into a problem-details response. It picks an
 * HTTP status from the exception type, logs the error with the request's correlation ID, and fills
 * in the title, detail and instance path. It serves both as Nancy's OnError item and as the
 * fallback inside BeforeRequestPipelineItem.
 */
using System;
using System.Threading;
using Arbus.Network;
using Arbus.Network.Exceptions;
using Microsoft.Extensions.Logging;
using Nancy;
using Brarovo.Front.Api.Exceptions;
using WaiterServer.Application.WebApi.Controllers;
using WaiterServer.Infrastructure.HttpHost.NancyExtensions;
using WaiterServer.Infrastructure.Logging;
using Waiter.Shared.Domain.Exceptions;

namespace WaiterServer.Infrastructure.HttpHost.PipelineItems
{
    [Transient]
    public class ProblemDetailsPipelineItem : PipelineItem<Func<NancyContext, Exception, Response>>
    {

        private readonly ILogger<ProblemDetailsPipelineItem> _logger = LogHost.GetLogger<ProblemDetailsPipelineItem>();

        /// <summary>
        /// The base receives a null delegate, so without this line the pipeline would have nothing
        /// to call.
        /// </summary>
        public ProblemDetailsPipelineItem() : base("ProblemDetailsPipelineItem", null)
        {
            // обязательно!
            Delegate = Handle;
        }

        public Response Handle(NancyContext context, Exception exception)
        {
            var statusCode = GetHttpStatusCode(exception);
            _logger.LogError(exception, "Error on request {CorrelationId} {StatusCodeInt} {StatusCode}", context.GetCorrelationId(), (int)statusCode, statusCode);
            var problemDetails = new ProblemDetails
            {
                Title = GetTitle(exception),
                Detail = GetDetail(exception),
                Instance = context.Request.Path
            };

            return PluginController.AsProblemDetails(problemDetails, statusCode);
        }

        /// <summary>
        /// Arms are tested from top to bottom and the first matching type wins. Any exception not
        /// listed, and not derived from a listed type, becomes 500. For example, a
        /// NotFoundException gives 404, the title "Not found", and the exception message as the
        /// detail.
        /// </summary>
        public static HttpStatusCode GetHttpStatusCode(Exception exception) =>
            exception switch
            {
                BadRequestException => HttpStatusCode.BadRequest,
                PermissionDeniedException => HttpStatusCode.Forbidden,
                EntityAlreadyInUseException => HttpStatusCode.Locked,
                OrderWasChangedException => HttpStatusCode.Conflict,
                InsufficientLicenseException => HttpStatusCode.PaymentRequired,
                NotFoundException => HttpStatusCode.NotFound,
                HttpTimeoutException => HttpStatusCode.GatewayTimeout,
                AuthenticationException => HttpStatusCode.Unauthorized,
                _ => HttpStatusCode.InternalServerError
            };

        /// <summary>
        /// Timeouts get a fixed text instead of the exception message; every other exception sends
        /// its message to the client.
        /// </summary>
        private static string GetDetail(Exception exception) =>
            exception switch {
                HttpTimeoutException => "504 Gateway Timeout",
                _ => exception.Message
        };

        /// <summary>
        /// Exception types with no arm here get the generic title, whatever status they were given.
        /// </summary>
        private static string GetTitle(Exception exception) =>
            exception switch {
                BadRequestException => "Bad request",
                PermissionDeniedException => "Access denied.",
                EntityAlreadyInUseException => "Object in use.",
                InsufficientLicenseException => "No free license available",
                PaymentActionFailedException => "Payment failed.",
                NotFoundException => "Not found",
                HttpTimeoutException => "Gateway Timeout",
                _ => "Unknown error."
            };
    }
}
