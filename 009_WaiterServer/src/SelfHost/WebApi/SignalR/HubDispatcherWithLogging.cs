/*
 * A SignalR hub dispatcher that logs each connect, reconnect and disconnect with the connection
 * id, the WaiterId request header and the hub names, then defers to the base behaviour. A failure
 * while processing a request is logged with the OWIN request path and rethrown, so SignalR's own
 * error handling still sees it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.Extensions.Logging;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.SelfHost.WebApi.SignalR
{
    /// <summary>
    /// Hub dispatcher that logs the connections of the waiters' devices.
    /// </summary>
    public class HubDispatcherWithLogging : HubDispatcher
    {
        private readonly ILogger<HubDispatcherWithLogging> _logger = LogHost.GetLogger<HubDispatcherWithLogging>();

        protected override Task OnConnected(IRequest request, string connectionId, IReadOnlyList<string> hubs)
        {
            _logger.LogInformation("SignalR connection {ConnectionId} of waiter {WaiterId} connected to {Hubs}", connectionId, request.Headers["WaiterId"], hubs);
            return base.OnConnected(request, connectionId, hubs);
        }

        protected override Task OnReconnected(IRequest request, string connectionId, IReadOnlyList<string> hubs)
        {
            _logger.LogInformation("SignalR connection {ConnectionId} of waiter {WaiterId} reconnected to {Hubs}", connectionId, request.Headers["WaiterId"], hubs);
            return base.OnReconnected(request, connectionId, hubs);
        }

        protected override Task OnDisconnected(IRequest request, string connectionId, IReadOnlyList<string> hubs, bool stopCalled)
        {
            _logger.LogInformation("SignalR connection {ConnectionId} of waiter {WaiterId} disconnected from {Hubs}", connectionId, request.Headers["WaiterId"], hubs);
            // stopCalled is passed on but not logged, so the line does not tell an explicit stop
            // from any other disconnect.
            return base.OnDisconnected(request, connectionId, hubs, stopCalled);
        }

        public override async Task ProcessRequest(IDictionary<string, object> environment)
        {
            try
            {
                await base.ProcessRequest(environment);
            }
            catch (System.Exception e)
            {
                // environment is the OWIN dictionary, and owin.RequestPath is a key the OWIN
                // standard requires every host to set.
                _logger.LogError(e, "SignalR request {Path} failed", environment["owin.RequestPath"]);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }
    }
}
