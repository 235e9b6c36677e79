/*
 * Exposes the user endpoints under api/v1/users: PIN login, logout by id, and a user listing that
 * can be filtered by session state. The module maps routes onto controller methods. The controller
 * delegates each call to the user manager and wraps the result in a completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nancy;
using WaiterServer.Application.Users;
using WaiterServer.Application.WebApi.Controllers;
using WaiterServer.Application.WebApi.Modules;
using Waiter.Shared.Domain.Users;
using Waiter.Shared.Dto;

namespace WaiterServer.Application.WebApi.V1.Users
{
    /// <inheritdoc />
    public class UsersController : PluginController
    {
        private readonly IUserManager _userManager;

        /// <inheritdoc />
        public UsersController(IUserManager userManager)
        {
            _userManager = userManager;
        }

        public Task<User> LoginUser(LoginUserRequestDto requestDto)
        {
            var user = _userManager.LoginUser(requestDto.UserPin);
            return Task.FromResult(user);
        }

        public Task<Response> LogoutUser(Guid userId)
        {
            _userManager.LogoutUser(userId);
            // Logout answers 202 Accepted with no body.
            return Task.FromResult((Response)HttpStatusCode.Accepted);
        }

        public Task<IReadOnlyList<User>> GetUsersWithOpenSession()
        {
            // The filter runs over the full list from GetUsers, keeping only users whose
            // IsSessionOpen is true.
            return Task.FromResult<IReadOnlyList<User>>(_userManager.GetUsers().Where(x => x.IsSessionOpen).ToList());
        }

        public Task<IReadOnlyList<User>> GetAllUsers()
        {
            return Task.FromResult<IReadOnlyList<User>>(_userManager.GetUsers());
        }
    }

    public class UsersModule : PluginNancyModule<UsersController>
    {
        public UsersModule(IServiceProvider services) : base(services, "api/v1/users")
        {

            // The guid route constraint only matches guid-formatted ids, which lets the cast of
            // p.id succeed.
            Post["{id:guid}/logout", true] = (p, ct) =>
                                       HandleRequest(x => x.LogoutUser((Guid)p.id));
            
            Post["login", true] = (p, ct) =>
                            HandleRequest(x => x.LoginUser(FromBody<LoginUserRequestDto>()));

            // GET on the base path returns all users, or only open-session users when the query
            // asks for it.
            Get[string.Empty, true] = (p, ct) =>
                                HandleRequest(HandleGetUsers);
        }

        private Task<IReadOnlyList<User>> HandleGetUsers(UsersController controller)
        {
            var reqQuery = Request.Query;

            // TryParse leaves sessionIsOpen false when the parameter is absent or not a boolean,
            // so such requests fall back to all users; for example ?sessionIsOpen=yes lists
            // everyone.
            Boolean.TryParse(reqQuery.sessionIsOpen, out bool sessionIsOpen);
            if (sessionIsOpen)
                    return controller.GetUsersWithOpenSession();

            return controller.GetAllUsers();
        }

    }
}
