/*
 * These xUnit tests drive a TaskQueue with fake tasks whose Finish raises their Complete callback
 * and which can raise Error from inside Start. Each test writes task starts and stops, and the
 * queue's Complete event, into one shared list, then checks their exact order. The last test
 * checks that BatchStorage keeps consumed items apart from items stored later.
 */
using System;
using System.Collections.Generic;
using Elravan.Common;
using Elravan.SharedLogic;
using Xunit;

namespace Elravan.Tests
{
    public class TaskQueueTests
    {
        private class FakeTask : ITask<FakeTask>
        {
            private readonly List<string> _log;
            private readonly bool _endsInStart;

            public FakeTask(string name, List<string> log, bool endsInStart = false)
            {
                Name = name;
                _log = log;
                _endsInStart = endsInStart;
            }

            public string Name { get; private set; }
            public Action<FakeTask> Complete { get; set; }
            public Action<FakeTask> Error { get; set; }
            /// <summary>
            /// All fake tasks share one priority, so the tests see order come only from Add and
            /// AddFront.
            /// </summary>
            public int Priority { get { return 0; } }

            /// <summary>
            /// Finish and an ending Start call Complete and Error with no null check, so both must
            /// be assigned before either call.
            /// </summary>
            public void Start()
            {
                _log.Add("start " + Name);
                if (_endsInStart)
                {
                    Error(this);
                }
            }

            public void Stop()
            {
                _log.Add("stop " + Name);
            }

            public void Finish()
            {
                Complete(this);
            }
        }

        [Fact]
        public void Runs_one_at_a_time_in_order_with_AddFront_ahead_and_completes_when_dry()
        {
            var log = new List<string>();
            var queue = new TaskQueue<FakeTask>(1, TaskQueueMode.Default);
            queue.Complete += last => log.Add("complete after " + ((FakeTask)last).Name);
            FakeTask a = new FakeTask("a", log), b = new FakeTask("b", log), front = new FakeTask("front", log);
            queue.Add(a);
            queue.Add(b);
            queue.AddFront(front);

            queue.Start();
            // With width 1, the count stays 3 after Start because it holds the running task plus
            // the two waiting ones.
            Assert.Equal(3, queue.TaskCount);
            Assert.Equal(new[] { front }, queue.GetRunningTasks());
            front.Finish();
            a.Finish();
            Assert.Equal(1, queue.TaskCount);
            b.Finish();

            // Each start follows only after the previous task finishes, and the queue's Complete
            // fires once, passing the last task, when nothing is left.
            Assert.Equal(new[] { "start front", "start a", "start b", "complete after b" }, log);
            Assert.Equal(0, queue.TaskCount);
        }

        [Fact]
        public void A_task_ending_inside_its_own_Start_starts_the_next_and_width_bounds_the_running()
        {
            var log = new List<string>();
            var queue = new TaskQueue<FakeTask>(2, TaskQueueMode.Default);
            FakeTask quick = new FakeTask("quick", log, endsInStart: true), a = new FakeTask("a", log), b = new FakeTask("b", log), c = new FakeTask("c", log);
            queue.Add(quick);
            queue.Add(a);
            queue.Add(b);
            queue.Add(c);

            queue.Start();

            // Quick raises Error inside its own Start, which frees its slot at once, so a and b
            // fill both slots of width 2 and c keeps waiting.
            Assert.Equal(new[] { "start quick", "start a", "start b" }, log);
            Assert.Equal(new[] { a, b }, queue.GetRunningTasks());
            Assert.Equal(2, queue.GetRunningTasksTimeStart().Count);
        }

        [Fact]
        public void Stop_stops_the_running_tasks_and_drops_the_waiting_ones()
        {
            var log = new List<string>();
            var queue = new TaskQueue<FakeTask>(1, TaskQueueMode.Default);
            var running = new FakeTask("running", log);
            queue.Add(running);
            queue.Add(new FakeTask("waiting", log));
            queue.Start();

            queue.Stop();

            // The waiting task is dropped without ever being started or stopped.
            Assert.Equal(new[] { "start running", "stop running" }, log);
            Assert.Equal(0, queue.TaskCount);
        }

        [Fact]
        public void BatchStorage_keeps_items_stored_after_Consume_when_the_consumed_are_cleared()
        {
            var storage = new BatchStorage();
            storage.Store(new BatchItem("first", null, ""));
            var sent = storage.Consume();
            storage.Store(new BatchItem("second", null, ""));

            // The count covers only the item stored after Consume; ClearConsumed then drops the
            // consumed first item and keeps second.
            Assert.Equal(1, storage.Count);
            storage.ClearConsumed();

            Assert.Equal("first", Assert.Single(sent).CommandName);
            Assert.Equal("second", Assert.Single(storage.Consume()).CommandName);
        }
    }
}
