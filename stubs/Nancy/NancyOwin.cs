// Stand-in for Nancy.Owin (NancyOptions, UseNancy) and Nancy's request engine with a subset of its
// Super Simple View Engine: @Model.Path, @Current.Path, @Each.Model.Path ... @EndEach and
// @If[Not].Model.Path ... @EndIf (a ';' may end a tag), values HTML-encoded.
using System.Collections;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Nancy.Bootstrapper;
using Nancy.Responses;
using Nancy.Responses.Negotiation;

namespace Nancy.Owin
{
    public class NancyOptions
    {
        public INancyBootstrapper Bootstrapper { get; set; }
    }

    internal static class NancyEngine
    {
        public static async Task HandleRequest(INancyBootstrapper bootstrapper, IDictionary<string, object> env)
        {
            var method = (string)env["owin.RequestMethod"];
            var path = (string)env["owin.RequestPath"];
            var headers = (IDictionary<string, string[]>)env["owin.RequestHeaders"];
            var body = new MemoryStream();
            await ((Stream)env["owin.RequestBody"]).CopyToAsync(body);
            body.Position = 0;

            var isForm = headers.TryGetValue("Content-Type", out var contentType) && contentType[0].StartsWith("application/x-www-form-urlencoded");
            var form = DynamicDictionary.FromQueryString(isForm ? new StreamReader(body).ReadToEnd() : string.Empty);
            body.Position = 0;
            var context = new NancyContext
            {
                Request = new Request(body, DynamicDictionary.FromQueryString((string)env["owin.RequestQueryString"]), form)
            };

            // The first route in module and registration order wins. Nancy instead scores every
            // matching route and takes the most specific.
            var match = bootstrapper.CreateModules()
                .SelectMany(module => module.Routes.Select(route => (module, route)))
                .FirstOrDefault(x => x.route.Method == method && string.Equals(x.route.Path.TrimEnd('/'), path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));

            Response response;
            if (match.module == null)
            {
                response = new TextResponse("<h1>404 Not Found</h1>", "text/html") { StatusCode = HttpStatusCode.NotFound };
            }
            else
            {
                match.module.Context = context;
                var result = await match.route.Action(new DynamicDictionary(new Dictionary<string, string>()));
                // A Negotiator is always rendered as an HTML view here. Nancy would pick the
                // response format by content negotiation on the Accept header.
                response = result switch
                {
                    Response r => r,
                    Negotiator view => new TextResponse(ViewEngine.Render(bootstrapper.GetViewTemplate(view.ViewName), view.Model), "text/html"),
                    string text => text,
                    _ => throw new NotSupportedException("Route result " + result?.GetType() + " is not supported by this stand-in")
                };
            }

            env["owin.ResponseStatusCode"] = (int)response.StatusCode;
            ((IDictionary<string, string[]>)env["owin.ResponseHeaders"])["Content-Type"] = new[] { response.ContentType };
            response.Contents((Stream)env["owin.ResponseBody"]);
        }
    }

    internal static class ViewEngine
    {
        private const string PathPattern = @"(?<path>(Model|Current)(\.\w+)*);?";
        private static readonly Regex Each = new(@"@Each\." + PathPattern + @"(?<body>.*?)@EndEach;?", RegexOptions.Singleline);
        private static readonly Regex If = new(@"@If(?<not>Not)?\." + PathPattern + @"(?<body>.*?)@EndIf;?", RegexOptions.Singleline);
        private static readonly Regex Value = new("@" + PathPattern);

        public static string Render(string template, object model, object current = null)
        {
            template = Each.Replace(template, m =>
                string.Concat(((Resolve(m.Groups["path"].Value, model, current) as IEnumerable) ?? Array.Empty<object>())
                    .Cast<object>()
                    .Select(item => Render(m.Groups["body"].Value, model, item))));
            template = If.Replace(template, m =>
            {
                var value = Resolve(m.Groups["path"].Value, model, current);
                var isTrue = value is bool b ? b : value != null;
                return isTrue != m.Groups["not"].Success ? m.Groups["body"].Value : string.Empty;
            });
            return Value.Replace(template, m =>
                WebUtility.HtmlEncode(Convert.ToString(Resolve(m.Groups["path"].Value, model, current), CultureInfo.InvariantCulture)));
        }

        private static object Resolve(string path, object model, object current)
        {
            var names = path.Split('.');
            var value = names[0] == "Model" ? model : current;
            foreach (var name in names.Skip(1))
                value = value?.GetType().GetProperty(name)?.GetValue(value);
            return value;
        }
    }
}

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class AppBuilderExtensions
    {
        /// <summary>Nancy answers every request that reaches it (404 where no route matches).</summary>
        public static IAppBuilder UseNancy(this IAppBuilder builder, Nancy.Owin.NancyOptions options)
        {
            options.Bootstrapper.Initialise();
            return builder.Use(new Func<AppFunc, AppFunc>(_ => env => Nancy.Owin.NancyEngine.HandleRequest(options.Bootstrapper, env)));
        }
    }
}
