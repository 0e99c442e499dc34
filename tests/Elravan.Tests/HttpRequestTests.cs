/*
 * Checks the behaviour that every HttpRequest shares, using a ScriptedServer that records each
 * form it receives: the base fields that go out with each request, how response handlers are
 * chained and when Complete fires, and how a failed load is retried. Each test points TestHelper
 * at its own server. LoggingHandler writes its name to a shared list, so a test can read the order
 * in which handlers ran. It also lets the test decide whether the handler lets the request go on.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Elravan.Network;
using Elravan.Server;
using Server;
using Xunit;

namespace Elravan.Tests
{
    public class HttpRequestTests
    {
        /// <summary>
        /// A caller's handler: logs its name and reports keepGoing.
        /// </summary>
        private class LoggingHandler : ResponseHandler
        {
            private readonly string _name;
            private readonly List<string> _log;

            public LoggingHandler(string name, List<string> log, bool keepGoing = true)
            {
                _name = name;
                _log = log;
                KeepGoing = keepGoing;
            }

            /// <summary>
            /// Settable, so a test can turn a refusing handler into a passing one between two
            /// requests.
            /// </summary>
            public bool KeepGoing { get; set; }

            /// <summary>
            /// Logs first, then reports. Reporting false keeps this request from reaching Complete,
            /// as the SetHandler test shows.
            /// </summary>
            protected override void ProcessAction(HttpRequest request)
            {
                _log.Add(_name);
                ProcessDoneEvent(KeepGoing);
            }
        }

        [Fact]
        public void A_request_arrives_with_the_base_fields_and_its_own_and_its_reply_comes_back()
        {
            // The scripted reply is {"ok":1}, and JsonBody reads the 1 as a long.
            using (var server = new ScriptedServer("{\"ok\":1}"))
            {
                TestHelper.Use(server.Url);
                var request = new CheckVersionRequest("7");

                Assert.True(Wait.Ended(request, start: true));

                // The base fields platform, version, lang and requestId arrive beside the
                // request's own id field.
                var form = Assert.Single(server.Forms("version"));
                Assert.Equal("test", form["platform"]);
                Assert.Equal("1.0", form["version"]);
                Assert.Equal("en", form["lang"]);
                Assert.NotNull(form["requestId"]);
                Assert.Equal("7", form["id"]);
                Assert.Equal("{\"ok\":1}", request.ResponseBody);
                Assert.Equal(1L, request.JsonBody["ok"]);
            }
        }
    
        [Fact]
        public void A_common_handler_chain_runs_innermost_first_then_the_request_completes()
        {
            using (var server = new ScriptedServer())
            {
                TestHelper.Use(server.Url);
                var log = new List<string>();
                var outer = new LoggingHandler("outer", log);
                outer.AddHandler(new LoggingHandler("middle", log));
                // middle is added before inner, yet the log expects inner, middle, outer. The
                // handler added last runs first and the handler holding the chain runs last, and
                // only then does Complete fire.
                outer.AddHandler(new LoggingHandler("inner", log));
                HttpRequest.SetCommonHandler(outer);
                var request = new StatusRequest(null);
                request.Complete += r => log.Add("complete");

                Assert.True(Wait.Ended(request, start: true));

                Assert.Equal(new[] { "inner", "middle", "outer", "complete" }, log);
            }
        }

        [Fact]
        public void SetHandler_takes_precedence_and_a_false_report_keeps_Complete_from_firing_that_request_only()
        {
            using (var server = new ScriptedServer())
            {
                TestHelper.Use(server.Url);
                var log = new List<string>();
                // The common handler is set but never appears in the log, because the request's
                // own handler takes its place.
                HttpRequest.SetCommonHandler(new LoggingHandler("common", log));
                var own = new LoggingHandler("own", log);
                var refusing = new LoggingHandler("refusing", log, keepGoing: false);
                own.AddHandler(refusing);
                var request = new StatusRequest(null);
                request.SetHandler(own);
                request.Complete += r => log.Add("complete");
                request.Error += r => log.Add("error");

                request.Start();
                // Neither Complete nor Error fires here, so the test waits for "own" and then
                // pauses to see that nothing more arrives.
                Wait.For(() => log.Contains("own"));
                System.Threading.Thread.Sleep(200);

                // Neither "complete" nor "error" appears, so a false report leaves the request
                // without either event.
                Assert.Equal(new[] { "refusing", "own" }, log);

                // The same chain, with refusing now reporting true, lets a new request end. The
                // earlier refusal applied to that request only.
                refusing.KeepGoing = true;
                var next = new StatusRequest(null);
                next.SetHandler(own);
                Assert.True(Wait.Ended(next, start: true));
            }
        }

        [Fact]
        public void A_failed_load_is_sent_again_MaxRetries_times_after_the_delay_then_ends_in_ServerError()
        {
            using (var server = new ScriptedServer())
            {
                // Four 500 replies are queued, one more than the three sends expected with
                // MaxRetries set to 2.
                for (var i = 0; i < 4; i++)
                {
                    server.Reply(500, "down");
                }
                var helper = TestHelper.Use(server.Url);
                helper.MaxRetries = 2;
                helper.RetryDelay = 0.3f;
                var request = new StatusRequest("1");
                var clock = Stopwatch.StartNew();

                Assert.False(Wait.Ended(request, start: true));

                var forms = server.Forms("status");
                // One first send plus two retries make three forms. Each send carries a new
                // requestId, and two delays of 0.3 s add up to at least 0.6 s.
                Assert.Equal(3, forms.Count);
                Assert.NotEqual(forms[0]["requestId"], forms[1]["requestId"]);
                Assert.True(clock.Elapsed.TotalSeconds >= 0.6);
                // When the retries run out, the request ends as a failed load with ServerError, so
                // Wait.Ended returns false.
                Assert.Equal(LoaderErrorCode.ServerError, request.ErrorCode);
            }
        }
    }
}
