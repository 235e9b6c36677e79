/*
 * Handles user sessions through the user manager: PIN login, logout and user listings. Login maps
 * each outcome to its own status. It gives 401 when the manager finds no user for the PIN and 403
 * with the user in the body when the session is not open. Otherwise it gives 200 with the user, or
 * 402 when the license is insufficient.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Web.Http;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.Exceptions;
using WaiterServer.Application.Users;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Users;
using Waiter.Shared.Network.DTO;
using Waiter.Shared.Domain.Users;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1;

[RoutePrefix("api/v1/users")]
public class UsersController : RestApiController
{
    private readonly IUserManager _userManager;
    private readonly ILogger<UsersController> _logger;

    public UsersController(IUserManager userManager)
    {
        _userManager = userManager;
        // The logger comes from the static LogHost, not from injection.
        _logger = LogHost.GetLogger<UsersController>();
    }

    [AllowAnonymous]
    [Route("login")]
    [HttpPost]
    public IHttpActionResult LoginUser([Required] LoginUserRequestDto requestDto)
    {
        try
        {
            PluginUser user = _userManager.LoginUser(requestDto.UserPin);

            if (user == null)
                return Unauthorized();

            // The refused user still goes back in the 403 body.
            if (!user.IsSessionOpen)
                return ForbidUserLogin(user);

            return Ok(user);
        }
        catch (InsufficientLicenseException e)
        {
            // Only the exception message is logged, at warning level, and the stack trace is
            // dropped.
            _logger.LogWarning(e.Message);
            return StatusCode(HttpStatusCode.PaymentRequired);
        }
    }

    private IHttpActionResult ForbidUserLogin(User user)
    {
        return new ForbidUserLoginResult(this, user);
    }

    [Route("{userId:guid}/logout")]
    [HttpPost]
    public IHttpActionResult LogoutUser([Required] Guid userId)
    {
        _userManager.LogoutUser(userId);

        return NoContent();
    }

    [Route("")]
    [HttpGet]
    public IReadOnlyList<User> GetUsers(bool sessionIsOpen = false)
    {
        // sessionIsOpen defaults to false, so a request without it lists every user.
        if (sessionIsOpen)
        {
            return _userManager.GetUsersWithOpenSession();
        }

        return _userManager.GetUsers();
    }
}
