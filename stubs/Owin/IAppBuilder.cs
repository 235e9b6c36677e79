// Stand-in for the Owin package (Owin.IAppBuilder) and Microsoft.Owin's AppBuilder: a pipeline of
// OWIN middleware (Func<AppFunc, AppFunc>) built into one AppFunc over an OWIN environment dictionary.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public interface IAppBuilder
    {
        /// <summary>Adds a middleware; this stand-in takes it as Func&lt;AppFunc, AppFunc&gt;.</summary>
        IAppBuilder Use(object middleware, params object[] args);
    }

    /// <summary>Public so that a test can build a pipeline and call it in process.</summary>
    public sealed class AppBuilder : IAppBuilder
    {
        private readonly List<Func<AppFunc, AppFunc>> _middleware = new List<Func<AppFunc, AppFunc>>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            if (!(middleware is Func<AppFunc, AppFunc> func))
                throw new NotSupportedException("Middleware of type " + middleware?.GetType() + " is not supported by this stand-in");
            _middleware.Add(func);
            return this;
        }

        /// <summary>Chains the middleware in the order added; the end of the chain answers 404.</summary>
        public AppFunc Build()
        {
            AppFunc app = env =>
            {
                env["owin.ResponseStatusCode"] = 404;
                return Task.CompletedTask;
            };
            for (var i = _middleware.Count - 1; i >= 0; i--)
                app = _middleware[i](app);
            return app;
        }
    }
}
