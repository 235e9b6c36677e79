/*
 * Principal set for unlicensed users on SignalR paths. Its identity is created on first access,
 * carries the user's name and counts as authenticated only while the user's session is open.
 */
using System;
using System.Security.Principal;
using WaiterServer.Infrastructure.Users;

namespace WaiterServer.SelfHost.WebApi.Middlewares.Security
{
    public partial class SignalRPrincipal : IPrincipal
    {
        private readonly PluginUser _user;
        private IIdentity _identity;

        public SignalRPrincipal(PluginUser user)
        {
            _user = user;
        }

        public IIdentity Identity => _identity ?? (_identity = new SignalRUserIdentity(_user));
    }

    public class SignalRUserIdentity : IIdentity
    {
        private readonly PluginUser _user;

        public SignalRUserIdentity(PluginUser user)
        {
            _user = user;
        }

        public string Name => _user.Name;

        public string AuthenticationType => String.Empty;

        public bool IsAuthenticated => _user.IsSessionOpen;
    }
}
