// Stand-in for Microsoft.AspNet.SignalR's GlobalHost, connection manager, hub context and dependency
// resolver. A hub context does not reach clients: each call it would send is written to the trace
// log (System.Diagnostics.Trace) with its target and JSON arguments.
using System.Collections.Concurrent;
using System.Diagnostics;
using Newtonsoft.Json;

namespace Microsoft.AspNet.SignalR
{
    public static class GlobalHost
    {
        public static IDependencyResolver DependencyResolver { get; set; } = new DefaultDependencyResolver();
        /// <summary>
        /// SignalR's GlobalHost resolves its connection manager through DependencyResolver, so
        /// replacing the resolver replaces it. This one is fixed and never asks the resolver.
        /// </summary>
        public static IConnectionManager ConnectionManager { get; } = new ConnectionManager();
    }

    public interface IDependencyResolver
    {
        object GetService(Type serviceType);
        void Register(Type serviceType, Func<object> activator);
    }

    public class DefaultDependencyResolver : IDependencyResolver
    {
        private readonly ConcurrentDictionary<Type, Func<object>> _activators = new ConcurrentDictionary<Type, Func<object>>();

        public virtual object GetService(Type serviceType) =>
            _activators.TryGetValue(serviceType, out var activator) ? activator() : null;

        public virtual void Register(Type serviceType, Func<object> activator) => _activators[serviceType] = activator;
    }

    public interface IConnectionManager
    {
        IHubContext GetHubContext<T>() where T : Hub;
    }

    public interface IHubContext
    {
        IHubConnectionContext Clients { get; }
    }

    public interface IHubConnectionContext
    {
        IClientProxy All { get; }
        IClientProxy User(string userId);
    }

    public interface IClientProxy
    {
        Task Invoke(string method, params object[] args);
    }

    internal sealed class ConnectionManager : IConnectionManager
    {
        /// <summary>
        /// The hub name here is always the class name, while SignalR uses a HubName attribute when
        /// one is set.
        /// </summary>
        public IHubContext GetHubContext<T>() where T : Hub => new HubContext(typeof(T).Name);
    }

    internal sealed class HubContext : IHubContext, IHubConnectionContext
    {
        private readonly string _hubName;

        public HubContext(string hubName)
        {
            _hubName = hubName;
        }

        public IHubConnectionContext Clients => this;
        public IClientProxy All => new ClientProxy(_hubName, "all");
        public IClientProxy User(string userId) => new ClientProxy(_hubName, "user " + userId);
    }

    internal sealed class ClientProxy : IClientProxy
    {
        private readonly string _hubName;
        private readonly string _target;

        public ClientProxy(string hubName, string target)
        {
            _hubName = hubName;
            _target = target;
        }

        public Task Invoke(string method, params object[] args)
        {
            Trace.TraceInformation("SignalR {0} -> {1}: {2}({3})", _hubName, _target, method,
                string.Join(", ", args.Select(x => JsonConvert.SerializeObject(x))));
            return Task.CompletedTask;
        }
    }
}
