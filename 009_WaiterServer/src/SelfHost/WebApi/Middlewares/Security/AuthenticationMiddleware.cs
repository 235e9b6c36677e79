/*
 * Authenticates OWIN requests from the WaiterId header. The middleware creates a
 * FrontUserAuthenticationHandler for each request; the handler parses the header into a non-empty
 * Guid, loads that user from the repository and sets Request.User. A user holding a license gets a
 * FrontUserPrincipal built from the license's PIN, and a user without one on a path containing
 * "signalr" gets a SignalRPrincipal. Anyone else is left with no principal set. The returned
 * ticket carries no identity, so this step never rejects a request itself and leaves decisions to
 * code that reads Request.User.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using WaiterServer.Application.Licensing.UserLicensing;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Brarovo.Front.Api;

namespace WaiterServer.SelfHost.WebApi.Middlewares.Security
{
    public class AuthenticationMiddleware : AuthenticationMiddleware<FrontUserAuthenticationOptions>
    {
        public AuthenticationMiddleware(OwinMiddleware next) : base(next, new FrontUserAuthenticationOptions("")) { }

        protected override AuthenticationHandler<FrontUserAuthenticationOptions> CreateHandler() =>
            new FrontUserAuthenticationHandler();
    }

    public partial class FrontUserAuthenticationHandler : AuthenticationHandler<FrontUserAuthenticationOptions>
    {
        private readonly IUserLicenseService _userLicenseService;
        private readonly IUserRepository _userRepository;
        
        /// <summary>
        /// CreateHandler constructs the handler with new, so its services are resolved from the
        /// static Program.Services on every construction.
        /// </summary>
        public FrontUserAuthenticationHandler()
        {
            _userLicenseService = Program.Services.GetRequiredService<IUserLicenseService>();
            _userRepository = Program.Services.GetRequiredService<IUserRepository>();
            _operationService = Program.Services.GetRequiredService<IOperationService>();
        }

        protected override Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            var user = GetUser(Request);

            // The license is checked first, so a licensed user always gets FrontUserPrincipal,
            // even on SignalR paths.
            if (user != null && _userLicenseService.HasLicense(user.Id, out var license))
            {
                Request.User = new FrontUserPrincipal(license.User.Pin, user, _operationService);
            }
            // execute special signalr logic
            else if (IsSignalRRequest(Request) && user != null)
            {
                Request.User = new SignalRPrincipal(user);
            }

            return Task.FromResult(new AuthenticationTicket(null, null));
        }

        private PluginUser? GetUser(IOwinRequest request)
        {
            var userId = GetUserIdFromHeader(request);

            if (userId == null)
            {
                return null;
            }

            return _userRepository.Get(userId.Value);
        }

        private static Guid? GetUserIdFromHeader(IOwinRequest request)
        {
            // Only the first WaiterId value is used; a missing header leads to a null user.
            var userId = request.Headers.GetValues("WaiterId")?.FirstOrDefault();

            return GetNotEmptyGuidOrNull(userId);
        }

        /// <summary>
        /// Returns null for null text, text that is not a Guid, or Guid.Empty, so "abc" gives null.
        /// </summary>
        public static Guid? GetNotEmptyGuidOrNull(string? value)
        {
            if (value != null && Guid.TryParse(value, out var guid) && guid != Guid.Empty)
            {
                return guid;
            }

            return null;
        }

        /// <summary>
        /// The check is case-sensitive and matches "signalr" anywhere in the path, as in
        /// /signalr/negotiate.
        /// </summary>
        private static bool IsSignalRRequest(IOwinRequest request) =>
            request.Path.HasValue && request.Path.Value.Contains("signalr");
    }

    public class FrontUserAuthenticationOptions : AuthenticationOptions
    {
        public FrontUserAuthenticationOptions(string authenticationType) : base(authenticationType) { }
    }

    /// <summary>
    /// Identity of FrontUserPrincipal; it reports itself authenticated whatever the user's session
    /// state.
    /// </summary>
    public class FrontUserIdentity : System.Security.Principal.IIdentity
    {
        public FrontUserIdentity(string userName)
        {
            Name = userName;
        }

        public string Name { get; }
        public string AuthenticationType => String.Empty;
        public bool IsAuthenticated => true;
    }
}
