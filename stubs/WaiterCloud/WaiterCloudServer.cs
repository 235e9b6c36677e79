// Stands in for the waiter cloud service: listens on loopback, keeps every JSON body it is sent
// under its path, and answers a GET of that path with the bodies kept there as a JSON array.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace WaiterCloud
{
    public sealed class WaiterCloudServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public WaiterCloudServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Serve);
        }

        public ConcurrentDictionary<string, ConcurrentQueue<string>> Received { get; } = new();

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                var path = context.Request.Url.AbsolutePath.Trim('/');
                var kept = Received.GetOrAdd(path, _ => new ConcurrentQueue<string>());
                if (context.Request.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                    kept.Enqueue(reader.ReadToEnd());
                    Console.WriteLine($"received {path}");
                    context.Response.StatusCode = 201;
                }
                else
                {
                    var body = Encoding.UTF8.GetBytes("[" + string.Join(",", kept) + "]");
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8120/";
            using var server = new WaiterCloudServer(prefix);
            Console.WriteLine($"Waiter cloud stand-in on {prefix}; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
