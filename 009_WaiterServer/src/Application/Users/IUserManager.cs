/*
 * Logs users in by PIN string and out by id, and lists either all users or only those with an open
 * session.
 */
using System;
using System.Collections.Generic;
using WaiterServer.Infrastructure.Users;

namespace WaiterServer.Application.Users
{
    public interface IUserManager
    {
        PluginUser LoginUser(string pin);
        void LogoutUser(Guid userId);
        IReadOnlyList<PluginUser> GetUsers();
        IReadOnlyList<PluginUser> GetUsersWithOpenSession();
    }
}
