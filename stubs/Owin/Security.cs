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
            AuthenticationType = authenticationType;
        }

        public string AuthenticationType { get; set; }
    }

    public class AuthenticationProperties
    {
        public IDictionary<string, string> Dictionary { get; } = new Dictionary<string, string>();
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties;
        }

        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }
}

namespace Microsoft.Owin.Security.Infrastructure
{
    public abstract class AuthenticationMiddleware<TOptions> : OwinMiddleware where TOptions : AuthenticationOptions
    {
        protected AuthenticationMiddleware(OwinMiddleware next, TOptions options) : base(next)
        {
            Options = options;
        }

        public TOptions Options { get; set; }

        protected abstract AuthenticationHandler<TOptions> CreateHandler();

        public override async Task Invoke(IOwinContext context)
        {
            var handler = CreateHandler();
            handler.Initialize(Options, context);
            var ticket = await handler.AuthenticateAsync();
            if (ticket?.Identity != null)
                context.Request.User = new ClaimsPrincipal(ticket.Identity);
            await Next.Invoke(context);
        }
    }

    public abstract class AuthenticationHandler<TOptions> where TOptions : AuthenticationOptions
    {
        protected IOwinContext Context { get; private set; }
        protected IOwinRequest Request => Context.Request;
        protected IOwinResponse Response => Context.Response;
        public TOptions Options { get; private set; }

        internal void Initialize(TOptions options, IOwinContext context)
        {
            Options = options;
            Context = context;
        }

        public Task<AuthenticationTicket> AuthenticateAsync() => AuthenticateCoreAsync();

        protected abstract Task<AuthenticationTicket> AuthenticateCoreAsync();
    }
}
