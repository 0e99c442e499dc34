using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Elravan.Common;
using Elravan.Network;
using Elravan.Server;
using GameServer;
using Xunit;

// HttpRequest keeps static state (the helper, the common handler, the createTime switch).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elravan.Tests
{
    /// <summary>
    /// The helper a caller hands to HttpRequest.SetHelper: each UrlType at the base address plus
    /// its name in lower case.
    /// </summary>
    public class TestHelper : IHttpRequestHelper
    {
        public TestHelper(string baseUrl)
        {
            BaseUrl = baseUrl;
        }

        public string BaseUrl { get; set; }
        public int MaxRetries { get; set; }
        public float RetryDelay { get; set; }
        public long? ServerTime { get; set; }

        public string Platform { get { return "test"; } }
        public string Version { get { return "1.0"; } }
        public string Lang { get { return "en"; } }

        public string GetUrl(UrlType type)
        {
            return BaseUrl + type.ToString().ToLowerInvariant();
        }

        public float GetRetryDelay(int attempt)
        {
            return RetryDelay;
        }

        public bool TryGetServerTime(out long time)
        {
            time = ServerTime ?? 0;
            return ServerTime != null;
        }

        /// <summary>
        /// Sets a new helper for the address and clears the common handler.
        /// </summary>
        public static TestHelper Use(string baseUrl)
        {
            var helper = new TestHelper(baseUrl);
            HttpRequest.SetHelper(helper);
            HttpRequest.SetCommonHandler(null);
            return helper;
        }
    }

    /// <summary>
    /// A loopback listener that answers each request with the next scripted reply ({} once the
    /// script runs out) and keeps the path and form of each request.
    /// </summary>
    public sealed class ScriptedServer : IDisposable
    {
        private readonly FormListener _listener;
        private readonly Queue<Tuple<int, string>> _replies = new Queue<Tuple<int, string>>();
        private readonly List<Tuple<string, NameValueCollection>> _requests = new List<Tuple<string, NameValueCollection>>();

        public ScriptedServer(params string[] bodies)
        {
            foreach (var body in bodies)
            {
                Reply(200, body);
            }
            _listener = new FormListener(FreePort(), Answer);
        }

        public string Url
        {
            get { return _listener.Url; }
        }

        public void Reply(int status, string body)
        {
            lock (_replies)
            {
                _replies.Enqueue(Tuple.Create(status, body));
            }
        }

        /// <summary>
        /// The forms received so far at the path, such as "batch".
        /// </summary>
        public List<NameValueCollection> Forms(string path)
        {
            lock (_requests)
            {
                return _requests.FindAll(r => r.Item1 == path).ConvertAll(r => r.Item2);
            }
        }

        public static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        private Tuple<int, string> Answer(string path, NameValueCollection form)
        {
            lock (_requests)
            {
                _requests.Add(Tuple.Create(path, form));
            }
            lock (_replies)
            {
                return _replies.Count > 0 ? _replies.Dequeue() : Tuple.Create(200, "{}");
            }
        }

        public void Dispose()
        {
            _listener.Dispose();
        }
    }

    public static class Wait
    {
        public static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

        /// <summary>
        /// True when the task raises Complete, false on Error; fails the test when neither comes.
        /// </summary>
        public static bool Ended<T>(ITask<T> task, bool start = false)
        {
            var ended = new TaskCompletionSource<bool>();
            task.Complete += t => ended.TrySetResult(true);
            task.Error += t => ended.TrySetResult(false);
            if (start)
            {
                task.Start();
            }
            Assert.True(ended.Task.Wait(Limit), "the task did not end");
            return ended.Task.Result;
        }

        /// <summary>
        /// Waits until the condition holds, failing the test after the limit.
        /// </summary>
        public static void For(Func<bool> condition)
        {
            var until = DateTime.Now + Limit;
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "the condition did not come true");
                System.Threading.Thread.Sleep(20);
            }
        }
    }
}
