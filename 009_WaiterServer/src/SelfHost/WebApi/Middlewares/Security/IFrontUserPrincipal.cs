/*
 * Extends IPrincipal with the front user's id, permission set and credentials.
 */
using System;
using System.Security.Principal;
using WaiterServer.Application.Users;
using Waiter.Shared.Domain.Users;

namespace WaiterServer.SelfHost.WebApi.Middlewares.Security
{
    public interface IFrontUserPrincipal : IPrincipal
    {
        Guid Id { get; }

        UserPermission Permissions { get; }

        Brarovo.Front.Api.Data.Security.ICredentials Credentials { get; }
    }
}
