// Part of the stand-in game server: the loopback HttpListener that it answers through.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace GameServer
{
    /// <summary>
    /// Listens on 127.0.0.1 at the port and answers each request, one at a time, with the status
    /// and body that answer gives for its path (without the leading slash) and its form.
    /// </summary>
    public sealed class FormListener : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<string, NameValueCollection, Tuple<int, string>> _answer;

        public FormListener(int port, Func<string, NameValueCollection, Tuple<int, string>> answer)
        {
            _answer = answer;
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; private set; }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                NameValueCollection form;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    form = HttpUtility.ParseQueryString(await reader.ReadToEndAsync());
                }

                var reply = _answer(context.Request.Url.AbsolutePath.Trim('/'), form);
                var bytes = Encoding.UTF8.GetBytes(reply.Item2);
                context.Response.StatusCode = reply.Item1;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
