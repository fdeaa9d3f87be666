// Test helper: HttpListener on 127.0.0.1 (free port) serving path -> (status, bytes); counts requests per path.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Viewer.Tests
{
    /// <summary>
    /// Serve accepts requests on a background task and hands each one to Reply without waiting, so
    /// a Delay does not hold up later requests.
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        readonly HttpListener listener = new();
        public readonly ConcurrentDictionary<string, (int status, byte[] body)> Routes = new();
        public readonly ConcurrentDictionary<string, int> Hits = new();
        public string Base { get; }
        /// Milliseconds before each reply (a real network answers a frame or more later).
        public int Delay;

        public LocalServer()
        {
            // Binding port 0 lets the OS pick a free port; the probe is then stopped so the
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Base = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Base);
            listener.Start();
            Task.Run(Serve);
        }

        /// A route; text is served as UTF-8 with `{base}` replaced by this server's base url.
        public LocalServer Add(string path, string text, int status = 200) => Add(path, Encoding.UTF8.GetBytes(text.Replace("{base}", Base)), status);
        /// <summary>
        /// Keys lose their leading slash to match request paths, and adding the same path again
        /// replaces its route.
        /// </summary>
        public LocalServer Add(string path, byte[] body, int status = 200) { Routes[path.TrimStart('/')] = (status, body); return this; }
        public int Count(string path) => Hits.TryGetValue(path.TrimStart('/'), out int n) ? n : 0;

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once the listener is stopped, which ends the loop.
                try { c = await listener.GetContextAsync(); } catch { return; }
                _ = Reply(c);
            }
        }

        async Task Reply(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath.TrimStart('/');
            // Every request is counted, including unrouted ones, before any delay.
            Hits.AddOrUpdate(path, 1, (_, n) => n + 1);
            // Unknown paths get a 404 with an empty body.
            var (status, body) = Routes.TryGetValue(path, out var r) ? r : (404, Array.Empty<byte>());
            try
            {
                if (Delay > 0) await Task.Delay(Delay);
                c.Response.StatusCode = status;
                c.Response.ContentLength64 = body.Length;
                await c.Response.OutputStream.WriteAsync(body);
                c.Response.Close();
            }
            catch { }
        }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }
    }
}
