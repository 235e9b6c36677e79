// Stand-in for Microsoft.Owin's context types (OwinMiddleware, IOwinContext, IOwinRequest,
// IOwinResponse, headers, PathString, QueryString, HostString) over an OWIN environment dictionary,
// the generic IAppBuilder.Use<T> and HttpRequestMessage.GetOwinContext() of the Web API glue.
using System.Security.Principal;
using System.Text;
using Microsoft.Owin;

namespace Microsoft.Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public struct PathString
    {
        /// <summary>
        /// Microsoft.Owin's PathString throws ArgumentException for a non-empty value that does not
        /// start with '/'. This stub keeps any value unchecked.
        /// </summary>
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; }
        public bool HasValue => !string.IsNullOrEmpty(Value);
        public override string ToString() => Value ?? string.Empty;
    }

    public struct QueryString
    {
        public QueryString(string value)
        {
            Value = value;
        }

        public string Value { get; }
        public bool HasValue => !string.IsNullOrEmpty(Value);
        public override string ToString() => HasValue ? "?" + Value : string.Empty;
    }

    public struct HostString
    {
        public HostString(string value)
        {
            Value = value;
        }

        public string Value { get; }
        public override string ToString() => Value ?? string.Empty;
    }

    public interface IHeaderDictionary
    {
        string this[string key] { get; set; }
        IList<string> GetValues(string key);
    }

    internal sealed class HeaderDictionary : IHeaderDictionary
    {
        private readonly IDictionary<string, string[]> _store;

        public HeaderDictionary(IDictionary<string, string[]> store)
        {
            _store = store;
        }

        public string this[string key]
        {
            get => _store.TryGetValue(key, out var values) ? string.Join(",", values) : null;
            set => _store[key] = new[] { value };
        }

        public IList<string> GetValues(string key) => _store.TryGetValue(key, out var values) ? values : null;
    }

    public interface IOwinRequest
    {
        string Method { get; }
        HostString Host { get; }
        PathString Path { get; }
        QueryString QueryString { get; }
        Uri Uri { get; }
        IHeaderDictionary Headers { get; }
        IPrincipal User { get; set; }
        T Get<T>(string key);
        IOwinRequest Set<T>(string key, T value);
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
        string ContentType { get; set; }
        Task WriteAsync(string text);
    }

    public interface IOwinContext
    {
        IDictionary<string, object> Environment { get; }
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
    }

    public class OwinContext : IOwinContext
    {
        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment;
            Request = new OwinRequest(environment);
            Response = new OwinResponse(environment);
        }

        public IDictionary<string, object> Environment { get; }
        public IOwinRequest Request { get; }
        public IOwinResponse Response { get; }
    }

    public class OwinRequest : IOwinRequest
    {
        public OwinRequest(IDictionary<string, object> environment)
        {
            Environment = environment;
        }

        public IDictionary<string, object> Environment { get; }
        public string Method => Get<string>("owin.RequestMethod");
        public string Scheme => Get<string>("owin.RequestScheme");
        public HostString Host => new HostString(Headers["Host"]);
        public PathString PathBase => new PathString(Get<string>("owin.RequestPathBase"));
        public PathString Path => new PathString(Get<string>("owin.RequestPath"));
        public QueryString QueryString => new QueryString(Get<string>("owin.RequestQueryString"));
        public Uri Uri => new Uri($"{Scheme}://{(Host.Value ?? "localhost")}{PathBase}{Path}{QueryString}");
        public IHeaderDictionary Headers => new HeaderDictionary(Get<IDictionary<string, string[]>>("owin.RequestHeaders"));

        public IPrincipal User
        {
            get => Get<IPrincipal>("server.User");
            set => Set("server.User", value);
        }

        public T Get<T>(string key) => Environment.TryGetValue(key, out var value) ? (T)value : default;

        public IOwinRequest Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }
    }

    public class OwinResponse : IOwinResponse
    {
        private readonly IDictionary<string, object> _environment;

        public OwinResponse(IDictionary<string, object> environment)
        {
            _environment = environment;
        }

        public int StatusCode
        {
            get => _environment.TryGetValue("owin.ResponseStatusCode", out var code) ? (int)code : 200;
            set => _environment["owin.ResponseStatusCode"] = value;
        }

        public IHeaderDictionary Headers => new HeaderDictionary((IDictionary<string, string[]>)_environment["owin.ResponseHeaders"]);

        public string ContentType
        {
            get => Headers["Content-Type"];
            set => Headers["Content-Type"] = value;
        }

        public Stream Body => (Stream)_environment["owin.ResponseBody"];

        public Task WriteAsync(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            return Body.WriteAsync(bytes, 0, bytes.Length);
        }
    }

    /// <summary>A middleware class; built with the next one in the pipeline and the arguments given to Use&lt;T&gt;.</summary>
    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        protected OwinMiddleware Next { get; set; }

        public abstract Task Invoke(IOwinContext context);
    }

    /// <summary>The rest of the pipeline (an AppFunc) seen as an OwinMiddleware.</summary>
    internal sealed class AppFuncMiddleware : OwinMiddleware
    {
        private readonly AppFunc _next;

        public AppFuncMiddleware(AppFunc next) : base(null)
        {
            _next = next;
        }

        public override Task Invoke(IOwinContext context) => _next(context.Environment);
    }
}

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class AppBuilderUseExtensions
    {
        /// <summary>Adds an OwinMiddleware class built as new T(next, args...).</summary>
        public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args) where T : OwinMiddleware =>
            app.Use(new Func<AppFunc, AppFunc>(next =>
            {
                var middleware = (OwinMiddleware)Activator.CreateInstance(typeof(T), new object[] { new AppFuncMiddleware(next) }.Concat(args).ToArray());
                return env => middleware.Invoke(new OwinContext(env));
            }));
    }
}

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        /// <summary>The OWIN context of a request that came in through UseWebApi; null otherwise.</summary>
        public static IOwinContext GetOwinContext(this HttpRequestMessage request) =>
            request.Properties.TryGetValue("MS_OwinEnvironment", out var env) ? new OwinContext((IDictionary<string, object>)env) : null;
    }
}
