using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CATClient.Tests
{
    /// <summary>Serves fixed answers by path on 127.0.0.1 and records the paths asked for.</summary>
    public sealed class LoopbackHttpServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        public ConcurrentDictionary<string, string> Answers { get; } = new ConcurrentDictionary<string, string>();
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();
        public string BaseUrl { get; }

        public LoopbackHttpServer()
        {
            // Port 0 lets the system pick a free loopback port. The probe is stopped again so that
            // HttpListener can bind the same port under its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose has closed the listener, and returning here
                // ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Every path is recorded, including those that get a 404.
                Requests.Enqueue(context.Request.Url.AbsolutePath);
                if (Answers.TryGetValue(context.Request.Url.AbsolutePath, out var answer))
                {
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    // An answer starting with '{' is served as JSON; anything else is served as
                    // XML.
                    context.Response.ContentType = answer.StartsWith("{") ? "application/json" : "text/xml";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // The response is only sent once Close is called, so the client waits until then.
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
