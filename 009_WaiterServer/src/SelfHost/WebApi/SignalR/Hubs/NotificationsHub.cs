/*
 * SignalR hubs that record which users are connected. On connect and reconnect, the hub's class
 * name and the caller's WaiterId are added to the shared tracker, and on disconnect they are
 * removed. NotificationsHub adds no members, so its entries are keyed by "NotificationsHub".
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.Extensions.DependencyInjection;
using WaiterServer.Infrastructure.SignalR;

namespace WaiterServer.SelfHost.WebApi.SignalR.Hubs
{
    public class NotificationsHub : WaiterServerHub
    {
    }

    public abstract class WaiterServerHub : Hub
    {
        private readonly IHubsUsersTracker _localNotificationUsersTracker = Program.Services.GetRequiredService<IHubsUsersTracker>();

        /// <summary>
        /// Guid.Parse throws when the header is absent or not a Guid.
        /// </summary>
        private Guid UserId => Guid.Parse(Context.Headers["WaiterId"]);

        public override Task OnConnected()
        {
            _localNotificationUsersTracker.Add(this.GetType().Name, UserId);
            return base.OnConnected();
        }

        public override Task OnReconnected()
        {
            _localNotificationUsersTracker.Add(this.GetType().Name, UserId);
            return base.OnReconnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            _localNotificationUsersTracker.Remove(this.GetType().Name, UserId);
            return base.OnDisconnected(stopCalled);
        }
    }
}
