// The HttpListener plumbing shared by the stand-in servers under stubs/ (linked into each of their
// projects): listens on the given loopback prefixes, hands each request to the server's Handle on
// the thread pool, and stops on Dispose. A server calls Start at the end of its constructor, once
// its data is loaded, so no request arrives before the data is there.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace StandIns
{
    public abstract class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        protected LoopbackServer(params string[] prefixes)
        {
            foreach (var prefix in prefixes)
                _listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
        }

        protected void Start()
        {
            _listener.Start();
            Task.Run(Loop);
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        protected abstract void Handle(HttpListenerContext ctx);

        public void Dispose() => _listener.Close();

        /// <summary>Writes the answer with its status and content type and closes the response.</summary>
        protected static void Respond(HttpListenerContext ctx, int status, byte[] bytes, string contentType = "application/json; charset=utf-8")
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>Main's wait: prints the line, then runs until Enter, or without a console until killed.</summary>
        protected static void PrintAndWait(string line)
        {
            Console.WriteLine(line + "; Enter stops it (without a console it runs until killed)");
            if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
        }
    }
}
