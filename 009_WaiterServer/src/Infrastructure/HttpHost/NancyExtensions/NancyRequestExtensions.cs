/*
 * Wraps an already built response in a completed task, for handlers that must return one
 * asynchronously.
 */
using System.Threading.Tasks;
using Nancy;

namespace WaiterServer.Infrastructure.HttpHost.NancyExtensions
{
    public static class NancyRequestExtensions
    {
        public static Task<Response> AsTask(this Response response)
        {
            return Task.FromResult(response);
        }
    }
}
