/*
 * Extends the shared User record with a settable flag showing whether the user's session is open.
 */
using System;
using Waiter.Shared.Domain.Users;

namespace WaiterServer.Infrastructure.Users
{
    public record PluginUser(Guid Id, string Name, string Code) : User(Id, Name, Code)
    {
        public bool IsSessionOpen { get; set; }
    }
}
