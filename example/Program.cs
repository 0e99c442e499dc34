// The short example: one player's round trip through the library against the stand-in game
// server. Usage: dotnet run --project example -- http://127.0.0.1:5080/
using System;
using System.Collections.Generic;
using System.Threading;
using Elravan.Common;
using Elravan.Network;
using Elravan.Server;
using Elravan.SharedLogic;

namespace Example
{
    /// <summary>
    /// The game's part: each UrlType at the server's address plus its name in lower case.
    /// </summary>
    public class ExampleHelper : IHttpRequestHelper
    {
        /// <summary>
        /// Always ends with "/", so GetUrl can append an action name directly.
        /// </summary>
        private readonly string _baseUrl;

        public ExampleHelper(string baseUrl)
        {
            _baseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
        }

        public string Platform { get { return "example"; } }
        public string Version { get { return "1.0"; } }
        public string Lang { get { return "en"; } }
        public int MaxRetries { get { return 2; } }

        public string GetUrl(UrlType type)
        {
            return _baseUrl + type.ToString().ToLowerInvariant();
        }

        public float GetRetryDelay(int attempt)
        {
            // The wait is the same one second whatever the attempt number.
            return 1f;
        }

        public bool TryGetServerTime(out long time)
        {
            // The local clock stands in for the server time, so this always reports success.
            time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return true;
        }
    }

    public static class Program
    {
        /// <summary>
        /// NextCommand increments this before use, so command ids start at 1.
        /// </summary>
        private static int _commandId;

        public static void Main(string[] args)
        {
            // Without a command-line argument, the default loopback address is used.
            HttpRequest.SetHelper(new ExampleHelper(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/"));

            var register = new RegisterRequest("example-player", "example-sig");
            // Run blocks until the request raises Complete or Error. The body is printed in either
            // case.
            Run(register);
            Print("register", register.ResponseBody);

            // The queue reuses the user id and auth key that registration returned.
            var queue = new ProcessingQueue(10, register.Result.UserId, register.Result.AuthKey);

            var idle = new ManualResetEventSlim();
            // The handler is attached before SendInit, so a reply that arrives before Wait still
            // leaves the event set. Wait then returns at once.
            queue.QueueComplete += idle.Set;
            var init = queue.SendInit(false, "example-build");
            Wait(idle);
            Print("init", init.Response);
            // The init reply's sessionId is handed to the queue before any batch, switch or
            // command is sent.
            queue.SetSessionId((string)init.Response["sessionId"]);

            queue.AddBatchItem(new BatchItem("plant", new { x = 1, y = 2 }, "Plant a seed at 1,2"));
            queue.AddBatchItem(new BatchItem("water", new { x = 1, y = 2 }, "Water the seed at 1,2"));
            queue.AddBatchItem(new BatchItem("harvest", new { x = 1, y = 2 }, "Harvest at 1,2"));
            SendBatchTask batch = null;
            // batch is assigned inside the start action, which Run calls before waiting, so it is
            // set when Print reads it.
            Run(done => batch = queue.SendBatch(false, task => Ends(task, done)));
            Print("batch", batch.Response);

            SendSwitchTask switchTask = null;
            Run(done =>
            {
                // Both handlers are attached before SendSwitch. Either a finished switch or a
                // processing error ends the wait.
                queue.SwitchRoomTaskComplete += task => done();
                queue.ProcessingTaskError += task => done();
                switchTask = queue.SendSwitch("forest", false);
            });
            Print("switch", switchTask.Response);

            ServerCommandTask command = null;
            // NextCommand supplies the id and time of this command. The parameters are passed as a
            // JSON string.
            Run(done => command = queue.SendServerCommand(NextCommand, "buy", "{\"item\":\"seed\"}", task => Ends(task, done)));
            Print("server command", command.Response);

            // Asks for the info of the single user registered above.
            var info = new PlayerInfoRequest<Dictionary<string, object>>(new[] { register.Result.UserId });
            Run(info);
            Print("player info", info.ResponseBody);
        }

        private static void NextCommand(out int commandId, out long commandTime)
        {
            // Successive calls give 1, 2, 3 and so on, each with the current Unix time in seconds.
            commandId = ++_commandId;
            commandTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static void Ends<T>(ITask<T> task, Action done)
        {
            // done runs on either outcome, so a failure never leaves Run waiting the full 30
            // seconds. The handlers are not removed afterwards.
            task.Complete += t => done();
            task.Error += t => done();
        }

        private static void Run<T>(ITask<T> task)
        {
            // The handlers are attached before Start, so a task that ends inside its own Start
            // still calls done.
            Run(done =>
            {
                Ends(task, done);
                task.Start();
            });
        }

        /// <summary>
        /// Starts the work and waits until it calls done.
        /// </summary>
        private static void Run(Action<Action> start)
        {
            var ended = new ManualResetEventSlim();
            // ended.Set serves as done. Any thread may call it.
            start(ended.Set);
            Wait(ended);
        }

        private static void Wait(ManualResetEventSlim ended)
        {
            // With no signal within 30 seconds, the program exits with code 1 instead of hanging.
            if (!ended.Wait(TimeSpan.FromSeconds(30)))
            {
                Console.Error.WriteLine("no reply from the server");
                Environment.Exit(1);
            }
            // Resetting lets the same event be waited on again. The idle event in Main relies on
            // this.
            ended.Reset();
        }

        private static void Print(string step, object reply)
        {
            // A string reply is printed as it is. Any other object, such as a dictionary, is
            // written as JSON by JsonFx.
            var text = reply as string ?? JsonFx.Json.JsonWriter.Serialize(reply);
            Console.WriteLine("== " + step + ": " + text);
        }
    }
}
