// Stand-in for Nancy 2's module side (NancyModule, Request, NancyContext, Response, TextResponse,
// Negotiator, the dynamic Query/Form dictionaries): routes matched by method and exact path.
using System.Dynamic;
using System.Globalization;
using System.Net;
using System.Text;
using Nancy.Responses.Negotiation;

namespace Nancy
{
    public interface INancyModule
    {
        ViewRenderer View { get; }
    }

    public abstract class NancyModule : INancyModule
    {
        internal readonly List<(string Method, string Path, Func<dynamic, Task<object>> Action)> Routes = new();
        private readonly string _modulePath;

        protected NancyModule(string modulePath)
        {
            _modulePath = modulePath.TrimEnd('/');
        }

        public NancyContext Context { get; set; }
        public Request Request => Context.Request;
        public ViewRenderer View => new ViewRenderer();

        /// <summary>
        /// Paths match literally here, with no {name} captures or constraints as in Nancy, and
        /// NancyEngine passes the action an empty parameters dictionary.
        /// </summary>
        public void Get(string path, Func<dynamic, Task<object>> action) => Routes.Add(("GET", _modulePath + path, action));
        public void Post(string path, Func<dynamic, Task<object>> action) => Routes.Add(("POST", _modulePath + path, action));
    }

    public class ViewRenderer
    {
        public Negotiator this[string viewName, object model] => new Negotiator(viewName, model);
    }

    public class NancyContext
    {
        public Request Request { get; set; }
    }

    /// <summary>
    /// Nancy's Request also carries Method, Url, Headers, Cookies, Session and Files. This stub has
    /// only the body, query and form.
    /// </summary>
    public class Request
    {
        public Request(Stream body, dynamic query, dynamic form)
        {
            Body = body;
            Query = query;
            Form = form;
        }

        public Stream Body { get; }
        public dynamic Query { get; }
        public dynamic Form { get; }
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; } = "text/html";
        public Action<Stream> Contents { get; set; } = _ => { };

        /// <summary>A string answers as an HTML page, as in Nancy.</summary>
        public static implicit operator Response(string contents) => new Responses.TextResponse(contents, "text/html");
    }

    /// <summary>Query or form values by name; a missing name gives an empty value.</summary>
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, string> _values;

        public DynamicDictionary(Dictionary<string, string> values)
        {
            _values = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
        }

        public dynamic this[string name] => new DynamicDictionaryValue(_values.TryGetValue(name, out var value) ? value : null);

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }

        public static DynamicDictionary FromQueryString(string query) =>
            new(query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Split(new[] { '=' }, 2))
                .GroupBy(x => Uri.UnescapeDataString(x[0].Replace('+', ' ')))
                .ToDictionary(x => x.Key, x => string.Join(",", x.Select(v => v.Length > 1 ? Uri.UnescapeDataString(v[1].Replace('+', ' ')) : string.Empty))));
    }

    /// <summary>A query or form value converted on use to the type it is assigned to.</summary>
    public class DynamicDictionaryValue : DynamicObject
    {
        private readonly string _value;

        public DynamicDictionaryValue(string value)
        {
            _value = value;
        }

        public bool HasValue => _value != null;

        public override string ToString() => _value;

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            var type = Nullable.GetUnderlyingType(binder.Type) ?? binder.Type;
            result = !HasValue ? null
                : type.IsEnum ? Enum.Parse(type, _value, true)
                : type == typeof(Guid) ? Guid.Parse(_value)
                : Convert.ChangeType(_value, type, CultureInfo.InvariantCulture);
            return true;
        }

        public static implicit operator string(DynamicDictionaryValue value) => value._value;
        public static implicit operator int(DynamicDictionaryValue value) => value.HasValue ? int.Parse(value._value, CultureInfo.InvariantCulture) : 0;
        public static implicit operator decimal(DynamicDictionaryValue value) => value.HasValue ? decimal.Parse(value._value, CultureInfo.InvariantCulture) : 0;
        public static implicit operator Guid(DynamicDictionaryValue value) => value.HasValue ? Guid.Parse(value._value) : Guid.Empty;

        /// <summary>Absent is false; "true"/"false" parse; any other value (a ticked checkbox's "on") is true.</summary>
        public static implicit operator bool(DynamicDictionaryValue value) =>
            value.HasValue && (!bool.TryParse(value._value, out var result) || result);

        public static bool operator ==(DynamicDictionaryValue value, object other) => Equals(value?._value, other?.ToString());
        public static bool operator !=(DynamicDictionaryValue value, object other) => !(value == other);
        public override bool Equals(object obj) => this == obj;
        public override int GetHashCode() => _value?.GetHashCode() ?? 0;
    }
}

namespace Nancy.Responses
{
    public class TextResponse : Response
    {
        public TextResponse(string contents, string contentType = "text/plain", Encoding encoding = null)
        {
            ContentType = contentType;
            var bytes = (encoding ?? Encoding.UTF8).GetBytes(contents ?? string.Empty);
            Contents = stream => stream.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace Nancy.Responses.Negotiation
{
    /// <summary>A view to render with its model (from NancyModule.View[name, model]).</summary>
    public class Negotiator
    {
        public Negotiator(string viewName, object model)
        {
            ViewName = viewName;
            Model = model;
        }

        public string ViewName { get; }
        public object Model { get; }
    }
}

namespace Nancy.Extensions
{
    public static class StreamExtensions
    {
        /// <summary>Reads the whole stream as text, leaving it open and at its start.</summary>
        public static string AsString(this Stream stream, Encoding encoding = null)
        {
            stream.Position = 0;
            var text = new StreamReader(stream, encoding ?? Encoding.UTF8).ReadToEnd();
            stream.Position = 0;
            return text;
        }
    }

    public static class CollectionExtensions
    {
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            foreach (var item in source)
            {
                if (seen.Add(keySelector(item)))
                    yield return item;
            }
        }
    }
}
