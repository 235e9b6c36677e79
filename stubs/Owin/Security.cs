// Stand-in for Microsoft.Owin.Security's authentication middleware base: before the rest of the
// pipeline runs, the handler authenticates the request; a ticket with an identity becomes the user.
using System.Security.Claims;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security
{
    public abstract class AuthenticationOptions
    {
        protected AuthenticationOptions(string authenticationType)
        {
        }
    }

    public class AuthenticationProperties
    {
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
        }

        public ClaimsIdentity Identity { get; }
    }
}

namespace Microsoft.Owin.Security.Infrastructure
{
    public abstract class AuthenticationMiddleware<TOptions> : OwinMiddleware where TOptions : AuthenticationOptions
    {
        protected AuthenticationMiddleware(OwinMiddleware next, TOptions options) : base(next)
        {
        }

        protected abstract AuthenticationHandler<TOptions> CreateHandler();

        public override async Task Invoke(IOwinContext context)
        {
            var handler = CreateHandler();
            handler.Initialize(context);
            var ticket = await handler.AuthenticateAsync();
            // Microsoft.Owin.Security adds the identity to the user only when the options are in
            // active mode. Here it is done every time, and the user is replaced by a principal of
            // this identity alone.
            if (ticket?.Identity != null)
                context.Request.User = new ClaimsPrincipal(ticket.Identity);
            await Next.Invoke(context);
        }
    }

    public abstract class AuthenticationHandler<TOptions> where TOptions : AuthenticationOptions
    {
        protected IOwinContext Context { get; private set; }
        protected IOwinRequest Request => Context.Request;

        internal void Initialize(IOwinContext context)
        {
            Context = context;
        }

        public Task<AuthenticationTicket> AuthenticateAsync() => AuthenticateCoreAsync();

        protected abstract Task<AuthenticationTicket> AuthenticateCoreAsync();
    }
}
