// Stands in for the waiter cloud service: listens on loopback, keeps every JSON body it is sent
// under its path and answers with the kept resource, and answers a GET of that path with the bodies
// kept there as a JSON array.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using StandIns;

namespace WaiterCloud
{
    public sealed class WaiterCloudServer : LoopbackServer
    {
        public WaiterCloudServer(string prefix) : base(prefix) => Start();

        public ConcurrentDictionary<string, ConcurrentQueue<string>> Received { get; } = new();

        protected override void Handle(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath.Trim('/');
            var kept = Received.GetOrAdd(path, _ => new ConcurrentQueue<string>());
            if (context.Request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var resource = reader.ReadToEnd();
                kept.Enqueue(resource);
                Console.WriteLine($"received {path}");
                Respond(context, 201, Encoding.UTF8.GetBytes(resource));
            }
            else
            {
                Respond(context, 200, Encoding.UTF8.GetBytes("[" + string.Join(",", kept) + "]"));
            }
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8120/";
            using var server = new WaiterCloudServer(prefix);
            PrintAndWait($"Waiter cloud stand-in on {prefix}");
        }
    }
}
