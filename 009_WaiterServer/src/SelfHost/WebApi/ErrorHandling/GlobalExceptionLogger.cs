/*
 * Logs each unhandled Web API exception with the correlation id read from the OWIN request,
 * choosing the level by exception type. Network failures and entities already in use are warnings.
 * Payment failures are errors that also record the exception's message, reason and details as
 * separate fields, and anything else is a general error.
 */
using System;
using System.Net.Http;
using System.Web.Http.ExceptionHandling;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.Exceptions;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.SelfHost.Extensions;

namespace WaiterServer.SelfHost.WebApi.ErrorHandling
{
    public class GlobalExceptionLogger : ExceptionLogger
    {
        /// <summary>
        /// Static, so one logger serves every instance.
        /// </summary>
        private static readonly ILogger<GlobalExceptionLogger> _logger = LogHost.GetLogger<GlobalExceptionLogger>();

        public override void Log(ExceptionLoggerContext context)
        {
            // Reads the correlation id from the OWIN request underlying the Web API request
            // message.
            var correlationId = context.ExceptionContext.Request
                .GetOwinContext()
                .Request
                .GetCorrelationId();
            LogException(context, correlationId);
        }

        private static void LogException(ExceptionLoggerContext context, Guid correlationId)
        {
            // Cases are tested in order and the first matching type wins; the default covers every
            // other exception.
            switch (context.Exception)
            {
                case HttpRequestException e:
                    LogWarning(correlationId, e);
                    return;
                case EntityAlreadyInUseException e:
                    LogEntityInUse(e, correlationId);
                    return;
                case PaymentActionFailedException e:
                    LogPaymentFailed(e, correlationId);
                    return;
                default:
                    LogError(context.Exception, correlationId);
                    return;
            }
        }

        private static void LogWarning(Guid correlationId, HttpRequestException e)
        {
            _logger.LogWarning(e, "A network error has occurred while processing request. CorrelationId {CorrelationId}", correlationId);
        }

        private static void LogEntityInUse(EntityAlreadyInUseException e, Guid correlationId)
        {
            _logger.LogWarning(e, "Entity is in use now. CorrelationId {CorrelationId}", correlationId);
        }

        private static void LogError(Exception exception, Guid correlationId)
        {
            _logger.LogError(exception, "An error has occurred while processing request. CorrelationId {CorrelationId}", correlationId);
        }

        private static void LogPaymentFailed(PaymentActionFailedException e, Guid correlationId)
        {
            // The template's placeholders are filled positionally: message, reason, details, then
            // correlation id.
            _logger.LogError(e, "{Message}. {Reason}. {Details}. CorrelationId {CorrelationId}", e.Message, e.Reason, e.Details, correlationId);
        }
    }
}
