/*
 * Holds plugin users, found by id or PIN and listed in full or by open session. Update takes a
 * front IUser, while the other members work with PluginUser values or ids.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain.Users;
using WaiterServer.Application.Exceptions;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.Organization;
using WaiterServer.Domain.Services.ClientService;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.Users
{
    public interface IUserRepository
    {
        PluginUser Get(Guid userId);
        IReadOnlyList<PluginUser> GetAll();
        PluginUser GetByPin(string pin);
        IReadOnlyList<PluginUser> GetWithOpenSession();
        void Remove(Guid userId);
        void Update(IUser iUser);
    }
}
