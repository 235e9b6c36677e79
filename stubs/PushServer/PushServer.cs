// Stand-in for the two mobile push services that 009 calls
// (Infrastructure/MobileNotifications/External: NotificationEndpoint and its Dishes* endpoints, the
// hosts notifications-one / notifications-two), which cannot be had. Listens on loopback, one
// prefix per service. POST api/v1/notifications/mobile/{kind} with an Authorization header and the
// kind's DTO is checked and recorded; GET api/v1/notifications/mobile[?userId=&kind=] lists what
// was recorded, newest last.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandIns;

namespace PushServer
{
    public sealed class PushServer : LoopbackServer
    {
        private const string Root = "api/v1/notifications/mobile";

        /// <summary>The notification kinds, one per Dishes* endpoint of 009.</summary>
        public static readonly string[] Kinds = { "dishes-ready", "dishes-out-of-stock", "dishes-will-be-out-of-stock", "dishes-back-in-stock" };

        /// <summary>Each accepted notification: {service, kind, userId, body}, newest last.</summary>
        public List<JObject> Received { get; } = new();

        public PushServer(params string[] prefixes) : base(prefixes) => Start();

        public static void Main(string[] args)
        {
            var prefixes = args.Length > 0 ? args : new[] { "http://127.0.0.1:8131/", "http://127.0.0.1:8132/" };
            using (new PushServer(prefixes))
                PrintAndWait($"Mobile push services stand-in on {string.Join(", ", prefixes)}");
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            var request = ctx.Request;
            var path = request.Url.AbsolutePath.Trim('/');
            var status = 200;
            JToken answer;
            try
            {
                if (request.HttpMethod == "GET" && path == Root)
                {
                    lock (Received)
                        answer = new JArray(Received.Where(r => Matches(r, "userId", request.QueryString["userId"]) && Matches(r, "kind", request.QueryString["kind"])));
                }
                else if (request.HttpMethod == "POST" && path.StartsWith(Root + "/") && Kinds.Contains(path.Substring(Root.Length + 1)))
                {
                    if (string.IsNullOrWhiteSpace(request.Headers["Authorization"]))
                        throw new UnauthorizedAccessException("No Authorization header");
                    var kind = path.Substring(Root.Length + 1);
                    var body = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                    Check(kind, body);
                    var record = new JObject { ["service"] = request.Url.Authority, ["kind"] = kind, ["userId"] = P(body, "userId"), ["body"] = body };
                    lock (Received) Received.Add(record);
                    Console.WriteLine($"{record["service"]} {kind} for {record["userId"]}");
                    answer = new JObject();
                }
                else
                {
                    throw new KeyNotFoundException($"No such method: {request.HttpMethod} {path}");
                }
            }
            catch (Exception e)
            {
                status = e is UnauthorizedAccessException ? 401 : e is KeyNotFoundException ? 404 : e is JsonException or ArgumentException or FormatException or InvalidCastException ? 400 : 500;
                answer = new JObject { ["error"] = e.Message };
            }
            Respond(ctx, status, Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)));
        }

        private static JToken P(JToken o, string name) => (o as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);

        private static bool Matches(JObject record, string name, string wanted) =>
            string.IsNullOrEmpty(wanted) || string.Equals((string)record[name], wanted, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Every kind names a user and a department and carries at least one dish; dishes ready also
        /// names the table, and each of its dishes has an id and a name.
        /// </summary>
        private static void Check(string kind, JObject body)
        {
            if (((Guid?)P(body, "userId") ?? Guid.Empty) == Guid.Empty || ((Guid?)P(body, "departmentId") ?? Guid.Empty) == Guid.Empty)
                throw new ArgumentException("userId and departmentId are required");
            if (P(body, "dishes") is not JArray { Count: > 0 } dishes)
                throw new ArgumentException("No dishes");
            if (kind != "dishes-ready")
            {
                if (dishes.Any(d => d.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)d)))
                    throw new ArgumentException("Each dish is a name");
                return;
            }
            if (((Guid?)P(body, "tableId") ?? Guid.Empty) == Guid.Empty || P(body, "tableNumber")?.Type != JTokenType.Integer)
                throw new ArgumentException("tableId and tableNumber are required");
            if (dishes.Any(d => ((Guid?)P(d, "id") ?? Guid.Empty) == Guid.Empty || string.IsNullOrWhiteSpace((string)P(d, "name"))))
                throw new ArgumentException("Each ready dish has an id and a name");
        }
    }
}
