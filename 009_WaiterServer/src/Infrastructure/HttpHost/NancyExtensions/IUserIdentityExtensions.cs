/*
 * Gets the credentials carried by a request's current user. Only IRequestUserIdentity instances
 * hold credentials; any other identity type makes the call throw ArgumentException.
 */
using System;
using Nancy.Security;
using Brarovo.Front.Api.Data.Security;

namespace WaiterServer.Infrastructure.HttpHost.NancyExtensions
{
    public static class IUserIdentityExtensions
    {
        public static ICredentials GetCredentials(this IUserIdentity userIdentity)
        {
            return userIdentity is IRequestUserIdentity requestUserIdentity
                ? requestUserIdentity.Credentials
                : throw new ArgumentException("Unexpected IUserIdentity implementation.", nameof(userIdentity));
        }
    }
}
