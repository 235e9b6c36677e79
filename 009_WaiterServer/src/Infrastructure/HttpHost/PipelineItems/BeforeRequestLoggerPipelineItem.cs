/*
 * Logs each incoming request's method, path, query, user agent and client address. It also creates
 * the request's correlation ID, which later log lines and error responses refer to. It is placed
 * first in the before-request pipeline so that ID exists before other steps run.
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
    public class BeforeRequestLoggerPipelineItem : BeforeRequestPipelineItem
    {
        private readonly ILogger<BeforeRequestLoggerPipelineItem> _logger = LogHost.GetLogger<BeforeRequestLoggerPipelineItem>();

        public BeforeRequestLoggerPipelineItem(ProblemDetailsPipelineItem problemDetailsPipeline) : base(problemDetailsPipeline, "BeforeRequestLoggerPipelineItem")
        {
            Delegate = Handle;
        }

        /// <summary>
        /// Returning null lets Nancy continue to the next before-request item and then the route; a
        /// non-null response would end the request here.
        /// </summary>
        protected override Task<Response?> HandleInternal(NancyContext context, CancellationToken token)
        {
            LogRequest(context.Request, context.SetCorrelationId());
            return Task.FromResult<Response?>(null);
        }

        public void LogRequest(Request request, Guid correlationId)
        {
            _logger.LogInformation("{HttpMethod} {Path}{Query} [{UserAgent} || {IP}], CorrelationId '{CorrelationId}'", request.Method, request.Path, request.Url.Query, request.Headers.UserAgent, request.UserHostAddress, correlationId);
        }
    }
}
