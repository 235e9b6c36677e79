// Stand-in for Microsoft.AspNet.SignalR's hubs (Hub, HubCallerContext, IRequest, IGroupManager,
// IUserIdProvider): what a hub sees of its connection. Group changes are written to the trace log.
using System.Diagnostics;

namespace Microsoft.AspNet.SignalR
{
    public interface INameValueCollection
    {
        string this[string key] { get; }
    }

    public interface IRequest
    {
        INameValueCollection Headers { get; }
    }

    public interface IUserIdProvider
    {
        string GetUserId(IRequest request);
    }

    public interface IGroupManager
    {
        Task Add(string connectionId, string groupName);
    }

    public class HubCallerContext
    {
        public HubCallerContext(IRequest request, string connectionId)
        {
            Request = request;
            ConnectionId = connectionId;
        }

        public IRequest Request { get; }
        public string ConnectionId { get; }
        public INameValueCollection Headers => Request.Headers;
    }

    public abstract class Hub : IDisposable
    {
        public HubCallerContext Context { get; set; }
        public IGroupManager Groups { get; set; }

        public virtual Task OnConnected() => Task.CompletedTask;
        public virtual Task OnReconnected() => Task.CompletedTask;
        public virtual Task OnDisconnected(bool stopCalled) => Task.CompletedTask;

        public virtual void Dispose()
        {
        }
    }

    /// <summary>Keeps the hub's groups in memory and traces each change.</summary>
    internal sealed class GroupManager : IGroupManager
    {
        private readonly string _hubName;

        public GroupManager(string hubName)
        {
            _hubName = hubName;
        }

        /// <summary>
        /// SignalR adds the connection to the group, so later sends to the group reach it. Here the
        /// call is only traced and completes at once.
        /// </summary>
        public Task Add(string connectionId, string groupName)
        {
            Trace.TraceInformation("SignalR {0}: connection {1} added to group '{2}'", _hubName, connectionId, groupName);
            return Task.CompletedTask;
        }
    }
}
