/*
 * OWIN middleware that wraps the rest of the pipeline in a try/catch. An escaping exception is
 * logged with the request's correlation id and answered as a 500 JSON problem body. That body
 * gives the exception's message, its type name and the request's path and query.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Owin;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.SelfHost.Extensions;

namespace WaiterServer.SelfHost.Middlewares
{
    /// <summary>
    /// Turns an exception that escapes the rest of the pipeline into a logged 500 problem answer.
    /// </summary>
    public class ExceptionHandlerMiddleware : OwinMiddleware
    {
        private readonly ILogger<ExceptionHandlerMiddleware> _logger = LogHost.GetLogger<ExceptionHandlerMiddleware>();

        public ExceptionHandlerMiddleware(OwinMiddleware next) : base(next)
        {
        }

        public override async Task Invoke(IOwinContext context)
        {
            try
            {
                await Next.Invoke(context);
            }
            catch (Exception e)
            {
                // GetCorrelationId returns the id already stored on the request if an earlier
                // middleware asked for it, so the error line matches that request's other log
                // lines.
                var correlationId = context.Request.GetCorrelationId();
                _logger.LogError(e, "An error has occurred while processing request. CorrelationId {CorrelationId}", correlationId);

                context.Response.StatusCode = 500;
                context.Response.ContentType = "application/problem+json";
                // detail sends e.Message to the client unchanged.
                await context.Response.WriteAsync(JsonSerializer.Serialize(new
                {
                    title = "Unknown error.",
                    detail = e.Message,
                    type = e.GetType().Name,
                    instance = context.Request.Uri.PathAndQuery
                }));
            }
        }
    }
}
