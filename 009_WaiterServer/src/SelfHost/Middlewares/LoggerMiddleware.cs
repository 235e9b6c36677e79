/*
 * Logs a start line and, in a finally block, an end line for each request, both carrying its
 * correlation id. The end line is written even when the rest of the pipeline throws.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Owin;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.SelfHost.Extensions;

namespace WaiterServer.SelfHost.Middlewares
{
    /// <summary>
    /// Logs each request and its answer with the request's correlation id.
    /// </summary>
    public class LoggerMiddleware : OwinMiddleware
    {
        private readonly ILogger<LoggerMiddleware> _logger = LogHost.GetLogger<LoggerMiddleware>();

        public LoggerMiddleware(OwinMiddleware next) : base(next)
        {
        }

        public override async Task Invoke(IOwinContext context)
        {
            var request = context.Request;
            // Asking for the id here stores it on the request, so later middleware that asks gets
            // the same value.
            var correlationId = request.GetCorrelationId();
            var stopwatch = Stopwatch.StartNew();
            // The query string appears only in the start line, prefixed with '?' when present:
            // path /api/orders with query a=1 logs as /api/orders?a=1.
            _logger.LogInformation("Request {Method} {Path}{QueryString} started. CorrelationId {CorrelationId}",
                request.Method, request.Path.Value, request.QueryString.HasValue ? "?" + request.QueryString.Value : string.Empty, correlationId);
            try
            {
                await Next.Invoke(context);
            }
            finally
            {
                _logger.LogInformation("Request {Method} {Path} answered {StatusCode} in {ElapsedMilliseconds} ms. CorrelationId {CorrelationId}",
                    request.Method, request.Path.Value, context.Response.StatusCode, stopwatch.ElapsedMilliseconds, correlationId);
            }
        }
    }
}
