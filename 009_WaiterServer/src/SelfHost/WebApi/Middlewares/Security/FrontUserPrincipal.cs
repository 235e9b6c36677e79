/*
 * Principal for a licensed user. Id, name, session state and permissions are read from the
 * PluginUser on each access. Credentials come from authenticating the license PIN through the
 * operation service on first access and are then cached.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using WaiterServer.Infrastructure.Users;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain.Users;

namespace WaiterServer.SelfHost.WebApi.Middlewares.Security
{
    public partial class FrontUserPrincipal : IFrontUserPrincipal, IPrincipal
    {
        private readonly string _pin;
        private readonly PluginUser _pluginUser;
        private IIdentity _identity;

        public FrontUserPrincipal(string pin, PluginUser pluginUser, IOperationService operationService)
        {
            _pin = pin;
            _pluginUser = pluginUser;
            _operationService = operationService;

            // Claims is always empty.
            Claims = Array.Empty<string>();
        }

        public Guid Id => _pluginUser.Id;

        public string UserName => _pluginUser.Name;

        public bool IsSessionOpen => _pluginUser.IsSessionOpen;

        public IEnumerable<string> Claims { get; }

        /// <summary>
        /// A null result is not cached, so the PIN authentication is attempted again on the next
        /// access.
        /// </summary>
        public ICredentials Credentials => _credentials ?? (_credentials = _operationService.AuthenticateByPin(_pin));

        public IIdentity Identity => _identity ?? (_identity = new FrontUserIdentity(_pluginUser.Name));

        public UserPermission Permissions => _pluginUser.Permissions;
    }
}
