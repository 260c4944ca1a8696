using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace FairyTailAwakened.Launcher.Tests
{
    // An HTTP listener on 127.0.0.1 that records each request and answers it with the given function.
    internal sealed class LocalServer : IDisposable
    {
        public sealed class Hit
        {
            public string Method;
            public string Path;
            public string Body;
            public NameValueCollection Headers;
        }

        private readonly HttpListener listener = new HttpListener();
        public readonly ConcurrentQueue<Hit> Hits = new ConcurrentQueue<Hit>();
        public readonly string Url;

        public LocalServer(Func<Hit, (int status, string body)> respond)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    var hit = new Hit { Method = context.Request.HttpMethod, Path = context.Request.RawUrl, Headers = context.Request.Headers };
                    using (var reader = new StreamReader(context.Request.InputStream))
                        hit.Body = reader.ReadToEnd();
                    Hits.Enqueue(hit);
                    var answer = respond(hit);
                    var bytes = Encoding.UTF8.GetBytes(answer.body);
                    context.Response.StatusCode = answer.status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
