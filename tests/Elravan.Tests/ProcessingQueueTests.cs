/*
 * Drives ProcessingQueue, which takes batch items, pings, switches, server commands and local
 * tasks and turns them into requests and events. Some tests run it against the StandInServer,
 * which keeps real player state. Others use a ScriptedServer, which returns queued replies and
 * records each form. Events turns the queue's events into a string log, so a test can compare
 * their order. StartSession registers, runs SendInit and sets the session id as a game does, while
 * ScriptedSession skips init and uses a fixed id. The tests cover when stored items go out without
 * a call, how each server error code is retried or reported, and the order in which local work and
 * service work run.
 */
using System.Collections.Generic;
using System.Threading;
using Elravan.Server;
using Elravan.Server.Result;
using Elravan.SharedLogic;
using GameServer;
using UnityEngine;
using Xunit;

namespace Elravan.Tests
{
    /// <summary>
    /// The work of ProcessingQueue against the stand-in game server, and the rules it rests on
    /// against a scripted listener.
    /// </summary>
    public class ProcessingQueueTests
    {
        /// <summary>
        /// A reply with a session id and an empty state; a reply that lacks state ends init in
        /// UnknownError, as one test shows.
        /// </summary>
        private const string InitReply = "{\"sessionId\":\"s-1\",\"state\":{}}";

        private static int _commandId;

        /// <summary>
        /// Each command gets a new id from the shared counter, which Interlocked keeps atomic, and
        /// a fixed time of 100. One test reuses a fixed id instead and gets DuplicatedCommandId.
        /// </summary>
        private static void NextCommand(out int commandId, out long commandTime)
        {
            commandId = Interlocked.Increment(ref _commandId);
            commandTime = 100;
        }

        private static BatchItem Item(string name)
        {
            // Each item has the params {n:1} and the description "the <name> item". The
            // description stays out of a normal send and appears only in the resend after
            // HashMismatch.
            return new BatchItem(name, new { n = 1 }, "the " + name + " item");
        }

        /// <summary>
        /// The queue's events in the order they came.
        /// </summary>
        private class Events
        {
            private readonly List<string> _log = new List<string>();

            /// <summary>
            /// The tests that need QueueComplete subscribe to it themselves.
            /// </summary>
            public Events(ProcessingQueue queue)
            {
                queue.BatchTaskComplete += task => Add("complete");
                queue.ProcessingTaskError += task => Add("error");
                queue.SwitchRoomTaskStarted += task => Add("switch started");
                queue.SwitchRoomTaskComplete += task => Add("switch complete");
                queue.CommandQueued += () => Add("queued");
            }

            /// <summary>
            /// Locked because events add to the log while the waiting test thread reads it.
            /// </summary>
            public void Add(string name)
            {
                lock (_log)
                {
                    _log.Add(name);
                }
            }

            /// <summary>
            /// The log once it holds at least count events.
            /// </summary>
            public List<string> After(int count)
            {
                // Waits through Wait.For until enough events have arrived, then returns a copy.
                Wait.For(() => Log.Count >= count);
                return Log;
            }

            public List<string> Log
            {
                get
                {
                    lock (_log)
                    {
                        // A copy, so later events cannot change a list that a test is asserting
                        // on.
                        return new List<string>(_log);
                    }
                }
            }
        }

        private static SendInitTask SendInit(ProcessingQueue queue, bool sendBatch)
        {
            var idle = new ManualResetEventSlim();
            // Waits on QueueComplete rather than on the task, so SendInit and anything it queued,
            // such as a failsafe batch, have ended. The handler is removed afterwards, so later
            // idle moments do not set it.
            queue.QueueComplete += idle.Set;
            var init = queue.SendInit(sendBatch, "build-1");
            Assert.True(idle.Wait(Wait.Limit), "init did not end");
            queue.QueueComplete -= idle.Set;
            return init;
        }

        private AuthResult _user;
        private SendInitTask _init;

        /// <summary>
        /// Registers on the stand-in and starts a session, as a game does.
        /// </summary>
        private ProcessingQueue StartSession(StandInServer server, int batchSize = 10)
        {
            TestHelper.Use(server.Url);
            var register = new RegisterRequest("player", "sig");
            Assert.True(Wait.Ended(register, start: true));
            _user = register.Result;
            // batchSize is the number of stored items at which they go out without a SendBatch
            // call.
            var queue = new ProcessingQueue(batchSize, _user.UserId, _user.AuthKey);
            _init = SendInit(queue, false);
            // The session id from the init reply is set on the queue by hand, as a game would do.
            queue.SetSessionId((string)_init.Response["sessionId"]);
            return queue;
        }

        private static ProcessingQueue ScriptedSession(ScriptedServer server, int batchSize = 10, float sendInterval = 0)
        {
            TestHelper.Use(server.Url);
            // sendInterval is 0 by default; a positive value sends stored items on a timer after
            // SendInit.
            var queue = new ProcessingQueue(batchSize, "u", "a", sendInterval);
            queue.SetSessionId("s-1");
            return queue;
        }

        /// <summary>
        /// The state object of a task's reply, as the plain dictionary that JsonReader returns.
        /// </summary>
        private static Dictionary<string, object> State(IProcessingTask task)
        {
            return (Dictionary<string, object>)task.Response["state"];
        }

        [Fact]
        public void SendInit_starts_a_session_that_a_new_queue_sends_with()
        {
            using (var server = new StandInServer(ScriptedServer.FreePort()))
            {
                StartSession(server);

                // A second queue for the same user gets neither SendInit nor SetSessionId, yet its
                // batch completes. The session id in PlayerPrefs matches the one from init.
                var next = new ProcessingQueue(10, _user.UserId, _user.AuthKey);
                var events = new Events(next);
                next.AddBatchItem(Item("plant"));
                var batch = next.SendBatch();

                Assert.Equal(ServerError.None, _init.Result.Error);
                Assert.Equal("home", State(_init)["mapId"]);
                Assert.Equal(_init.Response["sessionId"], PlayerPrefs.GetString("sessionId", ""));
                Assert.Equal(new[] { "complete" }, events.After(1));
                Assert.Equal(1L, State(batch)["actions"]);
            }
        }

        [Fact]
        public void An_init_reply_without_state_ends_in_UnknownError()
        {
            using (var server = new ScriptedServer("{\"sessionId\":\"s-2\"}"))
            {
                var init = SendInit(ScriptedSession(server), false);

                Assert.Equal(ServerError.UnknownError, init.Result.Error);
            }
        }

        [Fact]
        public void Stored_items_go_by_themselves_at_batchSize_and_a_ping_goes_empty()
        {
            using (var server = new StandInServer(ScriptedServer.FreePort()))
            {
                var queue = StartSession(server, batchSize: 2);
                var events = new Events(queue);

                // With batchSize 2, the second item sends the batch without a SendBatch call. The
                // ping that follows goes with no items, yet reports both stored actions.
                queue.AddBatchItem(Item("plant"));
                queue.AddBatchItem(Item("water"));
                Assert.Equal(new[] { "complete" }, events.After(1));
                var ping = queue.SendPing();

                Assert.Equal(new[] { "complete", "complete" }, events.After(2));
                Assert.Equal(2L, State(ping)["actions"]);
            }
        }

        [Fact]
        public void No_batch_goes_by_itself_while_auto_sending_is_disabled_and_the_batch_is_a_JSON_array()
        {
            using (var server = new ScriptedServer())
            {
                var queue = ScriptedSession(server, batchSize: 2);
                var events = new Events(queue);

                // Auto sending stays off until the returned token is disposed. After that, the
                // third item sends all three as one batch.
                var token = queue.DisableAutoSending();
                queue.AddBatchItem(Item("a"));
                queue.AddBatchItem(Item("b"));
                Thread.Sleep(300);
                Assert.Empty(server.Forms("batch"));
                token.Dispose();
                queue.AddBatchItem(Item("c"));

                Assert.Equal(new[] { "complete" }, events.After(1));
                var form = Assert.Single(server.Forms("batch"));
                // The batch field is a JSON array of name and params without descriptions, and the
                // form has no unsent flag, which a failsafe batch does carry.
                Assert.Equal("[{\"name\":\"a\",\"params\":{\"n\":1}},{\"name\":\"b\",\"params\":{\"n\":1}},{\"name\":\"c\",\"params\":{\"n\":1}}]", form["batch"]);
                Assert.Equal("s-1", form["sessionId"]);
                Assert.Null(form["unsent"]);
            }
        }

        [Fact]
        public void After_SendInit_stored_items_go_every_sendInterval_seconds()
        {
            using (var server = new ScriptedServer(InitReply))
            {
                // The batchSize is 10 and SendBatch is never called, so the one item can only go
                // on the 0.2 s interval.
                var queue = ScriptedSession(server, sendInterval: 0.2f);
                var events = new Events(queue);
                SendInit(queue, false);

                queue.AddBatchItem(Item("a"));

                Assert.Equal(new[] { "complete" }, events.After(1));
                Assert.Contains("\"a\"", Assert.Single(server.Forms("batch"))["batch"]);
            }
        }

        [Fact]
        public void ClanLocked_is_sent_again_up_to_five_times_then_ends_in_Error_and_a_retry_drops_its_code()
        {
            using (var server = new ScriptedServer())
            {
                // Six ClanLocked replies (error 12) are queued.
                for (var i = 0; i < 6; i++)
                {
                    server.Reply(200, "{\"error\":12}");
                }
                var queue = ScriptedSession(server);
                var events = new Events(queue);
                queue.AddBatchItem(Item("a"));

                var batch = queue.SendBatch();

                Assert.Equal(new[] { "error" }, events.After(1));
                // Five sends in all, and then the batch ends in Error with ClanLocked.
                Assert.Equal(5, server.Forms("batch").Count);
                Assert.Equal(ServerError.ClanLocked, batch.Result.Error);

                // The sixth ClanLocked goes to a command, whose retry then fails in transport.
                server.Reply(500, "down");
                var command = queue.SendServerCommand(NextCommand, "buy", "{}");
                Assert.Equal(new[] { "error", "complete", "complete", "error" }, events.After(4));
                // The command's retry after ClanLocked drops that code, so the transport failure
                // leaves UnknownError.
                Assert.Equal(ServerError.UnknownError, command.Result.Error);
            }
        }

        [Fact]
        public void HashMismatch_is_sent_again_with_descriptions_and_ends_in_Error()
        {
            // The first reply is hashMismatch with a message, and the second is {}.
            using (var server = new ScriptedServer("{\"error\":\"hashMismatch\",\"message\":\"a\\\\nb\"}", "{}"))
            {
                var queue = ScriptedSession(server);
                var events = new Events(queue);
                queue.AddBatchItem(Item("a"));

                var batch = queue.SendBatch();

                Assert.Equal(new[] { "error" }, events.After(1));
                var forms = server.Forms("batch");
                Assert.Equal(2, forms.Count);
                // Descriptions are added only to the resend.
                Assert.DoesNotContain("description", forms[0]["batch"]);
                Assert.Contains("\"description\":\"the a item\"", forms[1]["batch"]);
                Assert.Equal(ServerError.HashMismatch, batch.Result.Error);
            }
        }

        [Fact]
        public void DuplicatedCommandId_ends_the_batch_in_Error_and_clears_its_items()
        {
            using (var server = new ScriptedServer("{\"error\":16}"))
            {
                var queue = ScriptedSession(server);
                var events = new Events(queue);
                queue.AddBatchItem(Item("a"));

                var batch = queue.SendBatch();
                Assert.Equal(new[] { "error" }, events.After(1));
                // The ping after the failure completes with an empty batch array, so the failed
                // batch's items were dropped and not sent again.
                queue.SendPing();

                Assert.Equal(new[] { "error", "complete" }, events.After(2));
                Assert.Equal(ServerError.DuplicatedCommandId, batch.Result.Error);
                Assert.Equal("[]", server.Forms("batch")[1]["batch"]);
            }
        }

        [Fact]
        public void LongDeliveryTime_stops_createTime_for_every_later_request_and_sends_again()
        {
            using (var server = new ScriptedServer("{\"error\":17}", "{}", "{\"error\":17}", "{\"id\":1}"))
            {
                var queue = ScriptedSession(server);
                // ServerTime 1234 goes out as createTime on the first batch only.
                TestHelper.Use(server.Url).ServerTime = 1234;
                var events = new Events(queue);
                queue.AddBatchItem(Item("a"));

                var batch = queue.SendBatch();
                Assert.Equal(new[] { "complete" }, events.After(1));
                var command = queue.SendServerCommand(NextCommand, "buy", "{}");

                Assert.Equal(new[] { "complete", "complete", "complete" }, events.After(3));
                var batches = server.Forms("batch");
                var commands = server.Forms("servercommand");
                Assert.Equal("1234", batches[0]["createTime"]);
                // After LongDeliveryTime (error 17), the same batch goes again without createTime,
                // and neither send of the later command carries it. A task resent this way is
                // expected to keep a null Result.
                Assert.Equal(batches[0]["batch"], batches[1]["batch"]);
                Assert.Null(batches[1]["createTime"]);
                Assert.Equal(2, commands.Count);
                Assert.All(commands, form => Assert.Null(form["createTime"]));
                Assert.Null(batch.Result);
                Assert.Null(command.Result);
            }
        }

        [Fact]
        public void A_failsafe_batch_before_init_completes_even_when_it_fails()
        {
            using (var server = new ScriptedServer("{\"error\":5}", InitReply))
            {
                var queue = ScriptedSession(server);
                var events = new Events(queue);
                queue.AddBatchItem(Item("a"));

                // SendInit(true) first sends the stored item with unsent=True. That batch reports
                // complete although its reply was error 5, and init still succeeds. The log needs
                // no wait, because SendInit returns only after the queue has run dry.
                var init = SendInit(queue, true);

                Assert.Equal(new[] { "complete" }, events.Log);
                Assert.Equal("True", Assert.Single(server.Forms("batch"))["unsent"]);
                Assert.Equal(ServerError.None, init.Result.Error);
            }
        }

        [Fact]
        public void A_switch_reports_started_then_complete_and_moves_the_player()
        {
            using (var server = new StandInServer(ScriptedServer.FreePort()))
            {
                var queue = StartSession(server);
                var events = new Events(queue);

                var toMap = queue.SendSwitch("forest", false);

                // Three events in this order, and the state in the switch reply shows the player
                // on forest.
                Assert.Equal(new[] { "complete", "switch started", "switch complete" }, events.After(3));
                Assert.Equal("forest", State(toMap)["mapId"]);
            }
        }

        [Fact]
        public void A_switch_to_an_NPC_sends_npcId_in_place_of_mapId()
        {
            using (var server = new ScriptedServer("{\"state\":{}}"))
            {
                var queue = ScriptedSession(server);
                var events = new Events(queue);

                // true marks the target as an NPC, so the form carries npcId and no mapId.
                queue.SendSwitch("npc-7", true);

                Assert.Equal("switch complete", events.After(3)[2]);
                var form = Assert.Single(server.Forms("switch"));
                Assert.Equal("npc-7", form["npcId"]);
                Assert.Null(form["mapId"]);
            }
        }

        [Fact]
        public void A_server_command_answers_and_a_taken_command_id_ends_in_Error_after_a_batch()
        {
            using (var server = new StandInServer(ScriptedServer.FreePort()))
            {
                var queue = StartSession(server);
                var events = new Events(queue);
                // Both commands use id 5, so the second one collides with the first.
                ServerCommandTask.GetServerCommandParams sameId = (out int id, out long time) =>
                {
                    id = 5;
                    time = 100;
                };

                var command = queue.SendServerCommand(sameId, "buy", "{\"item\":\"seed\"}");
                Assert.Equal(new[] { "complete", "complete" }, events.After(2));
                var again = queue.SendServerCommand(sameId, "buy", "{}");

                // The second command ends in DuplicatedCommandId after a batch, and its reply
                // still carries state.
                Assert.Equal(new[] { "complete", "complete", "complete", "complete", "error" }, events.After(5));
                Assert.Equal("buy", command.Response["name"]);
                Assert.Equal("seed", ((Dictionary<string, object>)command.Response["params"])["item"]);
                Assert.Equal(ServerError.DuplicatedCommandId, again.Result.Error);
                Assert.True(again.Response.ContainsKey("state"));
            }
        }

        [Fact]
        public void A_failed_server_command_sends_an_empty_batch_keeps_the_code_and_ErrorUnique_keeps_one_handler()
        {
            using (var server = new ScriptedServer("{\"error\":13}", "{}"))
            {
                var queue = ScriptedSession(server);
                var events = new Events(queue);
                var handlers = new List<string>();

                // The last argument sets up the task. ErrorUnique is set twice, and only the
                // handler set last runs.
                queue.SendServerCommand(NextCommand, "join", "{}", task =>
                {
                    task.ErrorUnique = t => handlers.Add("first");
                    task.ErrorUnique = t => handlers.Add("second");
                });

                // The flush before the command, then the command's end, then its error.
                Assert.Equal(new[] { "complete", "complete", "error" }, events.After(3));
                // The only batch is the empty one sent before the command.
                Assert.Equal("[]", Assert.Single(server.Forms("batch"))["batch"]);
                Assert.Equal(new[] { "second" }, handlers);
            }
        }

        [Fact]
        public void Local_work_runs_in_queue_order_with_services_ahead_and_their_flush_after()
        {
            using (var server = new ScriptedServer())
            {
                var queue = ScriptedSession(server);
                var events = new Events(queue);
                // release holds the first task's done callback, so the test decides when that task
                // ends, and everything added meanwhile waits behind it.
                System.Action release = null;
                queue.QueueComplete += () => events.Add("dry");
                queue.BatchTaskComplete += task => events.Add("batch");
                // Logs the command name and never calls back, yet the generic task after it still
                // runs.
                ExecuteCommandDelegate<int> execute = (name, args, callback) => events.Add(name);

                queue.StartGenericTask(done =>
                {
                    events.Add("running");
                    release = done;
                });
                queue.AddBatchItem(Item("stored"));
                queue.ExecuteCommand("command", 1, null, execute);
                queue.StartGenericTask(done =>
                {
                    events.Add("generic");
                    done();
                });
                queue.ExecuteServicesCommand("service", 2, null, execute);
                release();

                // While the first task is held, two CommandQueued events fire. After release, the
                // service command runs first, then the batch carrying the stored item. That one
                // batch logs both "complete" and "batch", because Events subscribed first. Then
                // come the command, the generic task and the dry queue.
                Assert.Equal(new[] { "running", "queued", "queued", "service", "complete", "batch", "command", "generic", "dry" }, events.After(9));
                Assert.Contains("stored", Assert.Single(server.Forms("batch"))["batch"]);
            }
        }

        [Fact]
        public void Uninit_stops_the_running_work_and_drops_the_waiting()
        {
            using (var server = new ScriptedServer())
            {
                var queue = ScriptedSession(server);
                var ran = new List<string>();
                // This task never calls done, so it stays running.
                queue.StartGenericTask(done => ran.Add("running"));
                queue.ExecuteCommand<int>("waiting", 0, null, (name, args, callback) => ran.Add(name));
                Assert.Single(queue.GetRunningTasks());

                // Uninit empties the running list, and the waiting command never runs.
                queue.Uninit();

                Assert.Empty(queue.GetRunningTasks());
                Assert.Equal(new[] { "running" }, ran);
            }
        }
    }
}
