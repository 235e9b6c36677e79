/*
 * Represents the user found for a request as a Nancy identity. Credentials are obtained once, by
 * authenticating with the user's PIN, and then cached. EnsureUserSessionIsOpen and later
 * GetCredentials calls therefore share a single authentication.
 */
using System.Collections.Generic;
using Nancy.Security;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Waiter.Shared.Domain.Users;

namespace WaiterServer.Infrastructure.HttpHost
{
    public class RequestUserIdentity : IRequestUserIdentity
    {
        private readonly User _user;
        private readonly IOperationService _operation;
        private ICredentials? _credentials;
        public string? UserName => _user.Name;


        public IEnumerable<string> Claims { get; } = new List<string>();

        public ICredentials Credentials => _credentials ??= _operation.AuthenticateByPin(_user.Pin);

        public RequestUserIdentity(User user, IOperationService operation)
        {
            _user = user;
            _operation = operation;
        }

        public void EnsureUserSessionIsOpen()
        {
            // Reading Credentials here performs the PIN authentication on first use; the session
            // state is then checked for those credentials.
            if (!_operation.GetUser(Credentials).IsSessionOpen)
            {
                throw new UserPersonalSessionNotOpenedException();
            }
        }
    }
}
