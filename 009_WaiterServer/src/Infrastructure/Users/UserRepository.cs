/*
 * Caches front users as PluginUser records, keyed by id, in a thread-safe dictionary. Lookups
 * check the cache first, fetch from the front operations service on a miss, and cache only users
 * that were found. A user's permissions are worked out when the record is created by asking the
 * front about each permission flag. Update and Remove let callers refresh or drop entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WaiterServer.Application.Integrations.Card5;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Exceptions;

namespace WaiterServer.Infrastructure.Users
{
    [Singleton(typeof(IUserRepository))]
    public partial class UserRepository : IUserRepository
    {
        /// <summary>
        /// Contains only users that have been looked up or updated, not every front user.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, PluginUser> _recentlyActiveUsers;

        public UserRepository(IOperationService operationService, IPluginIntegrationService integrationService)
        {
            this.operationService = operationService;
            _recentlyActiveUsers = new ConcurrentDictionary<Guid, PluginUser>();
        }

        /// <summary>
        /// Filters a snapshot from GetAll, so changes made to the cache during the call aren't
        /// seen.
        /// </summary>
        public IReadOnlyList<PluginUser> GetWithOpenSession()
        {
            var users = new List<PluginUser>();
            users.AddRange(GetAll().Where(x => x.IsSessionOpen));
            
            return users.AsReadOnlyList();
        }

        public IReadOnlyList<PluginUser> GetAll()
        {
            return _recentlyActiveUsers.Values.ToArray().AsReadOnlyList();
        }

        /// <summary>
        /// A PIN the front rejects with AuthenticationException gives null, while other exceptions
        /// propagate; a valid PIN is resolved through Get, so a cached record is returned if one
        /// exists.
        /// </summary>
        public PluginUser GetByPin(string pin)
        {
            try
            {
                var credentials = operationService.AuthenticateByPin(pin);
                var frontUser = operationService.GetUser(credentials);
                return Get(frontUser.Id);
            }
            catch (AuthenticationException)
            {
                return null;
            }
        }

        /// <summary>
        /// A null from the front isn't cached, so a later call asks again. If another thread adds
        /// the same id first, TryAdd fails and this call returns its own instance, while the cache
        /// keeps the other.
        /// </summary>
        public PluginUser Get(Guid userId)
        {
            if (_recentlyActiveUsers.TryGetValue(userId, out var result))
                return result;
            
            result = GetUserFromFront(userId);
            if (result is null)
                return null;
            
            _recentlyActiveUsers.TryAdd(userId, result);

            return result;
        }

        private PluginUser GetUserFromFront(Guid userId)
        {
            var frontUser = operationService.TryGetUserById(userId);
            if (frontUser is null)
                return null;

            return Create(frontUser);
        }

        /// <summary>
        /// Rebuilds the record from the front user and replaces any cached entry, including its
        /// permissions and session flag.
        /// </summary>
        public void Update(Brarovo.Front.Api.Data.Security.IUser iUser)
        {
            var user = Create(iUser);
            _recentlyActiveUsers.AddOrUpdate(user.Id, _ => user, (_, _) => user);
        }

        public void Remove(Guid userId)
        {
            _recentlyActiveUsers.TryRemove(userId, out _);
        }
        
        public PluginUser Create(Brarovo.Front.Api.Data.Security.IUser frontUser)
        {
            return new PluginUser(frontUser.Id,
                frontUser.Name,
                frontUser.Code)
            {
                Permissions = GetUserPermissions(frontUser),
                IsSessionOpen = frontUser.IsSessionOpen
            };
        }

        /// <summary>
        /// Starts from no permissions and ORs in each flag the front allows. Enum.GetValues returns
        /// values in ascending order, and the loop stops at All, so All and any values after it are
        /// never checked.
        /// </summary>
        private Waiter.Shared.Domain.Users.UserPermission GetUserPermissions(Brarovo.Front.Api.Data.Security.IUser user)
        {
            Waiter.Shared.Domain.Users.UserPermission userPermissions = 0;
            foreach (Waiter.Shared.Domain.Users.UserPermission permissionName in Enum.GetValues(typeof(Waiter.Shared.Domain.Users.UserPermission)))
            {
                try
                {
                    if (permissionName == Waiter.Shared.Domain.Users.UserPermission.All)
                        break;
                    
                    if (operationService.CheckPermission(user, permissionName.ToString(), null))
                        userPermissions |= permissionName;
                }
                catch (ArgumentException)
                {
                    //Just give permission on access error
                    userPermissions |= permissionName;
                }
            }

            return userPermissions;
        }
    }
}
