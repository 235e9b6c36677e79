/*
 * Logs the status code of each finished response as an after-request pipeline step that does not
 * change the response. Each log line carries the correlation ID set by the before-request logger.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Nancy;
using WaiterServer.Infrastructure.HttpHost.NancyExtensions;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.HttpHost.PipelineItems
{
    [Transient]
    public class AfterRequestLoggerPipelineItem : PipelineItem<Func<NancyContext, CancellationToken, Task>>
    {
        private readonly ILogger<AfterRequestLoggerPipelineItem> _logger = LogHost.GetLogger<AfterRequestLoggerPipelineItem>();

        public AfterRequestLoggerPipelineItem() : base("AfterRequestLoggerPipelineItem", null)
        {
            // The base receives no delegate, so this assignment is what makes the pipeline call
            // Handle.
            Delegate = Handle;
        }

        public Task Handle(NancyContext context, CancellationToken token)
        {
            LogRequest(context.Response, context.GetCorrelationId());
            return Task.CompletedTask;
        }
        
        public void LogRequest(Response response, Guid correlationId)
        {
            // The status is logged both as its number and as its name, for example 404 NotFound.
            _logger.LogInformation("Response for CorrelationId '{CorrelationId}' - {StatusCodeInt} {StatusCode}", correlationId, (int)response.StatusCode, response.StatusCode);
        }
    }
}
