/*
 * Base class for before-request steps. Handle runs the subclass's HandleInternal and turns any
 * exception it throws into a problem-details response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Nancy;
using Nancy.Bootstrapper;

namespace WaiterServer.Infrastructure.HttpHost.PipelineItems
{
    public abstract class BeforeRequestPipelineItem : PipelineItem<Func<NancyContext, CancellationToken, Task<Response?>>>
    {
        private readonly ProblemDetailsPipelineItem _problemDetailsPipeline;
        
        public BeforeRequestPipelineItem(ProblemDetailsPipelineItem problemDetailsPipeline, string name) : base(name, null)
        {
            Delegate = Handle;
            _problemDetailsPipeline = problemDetailsPipeline;
        }

        /// <summary>
        /// A caught exception yields a non-null response, which Nancy returns at once instead of
        /// running the route. A failing step therefore ends the request with an error body rather
        /// than letting the exception propagate.
        /// </summary>
        public async Task<Response?> Handle(NancyContext context, CancellationToken token)
        {
            try
            {
                return await HandleInternal(context, token).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                return _problemDetailsPipeline.Handle(context, exception);
            }
        }
        
        protected abstract Task<Response?> HandleInternal(NancyContext context, CancellationToken token);
    }
}
