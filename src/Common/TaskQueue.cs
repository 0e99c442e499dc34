using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elravan.Common
{
    /// <summary>
    /// Runs at most width tasks at once, in the order added; AddFront puts a task ahead of every
    /// waiting one. The next task starts when one raises Complete or Error, also from inside its
    /// own Start. Tasks may end on other threads, so the state is guarded.
    /// </summary>
    public class TaskQueue<T> where T : class, ITask<T>
    {
        /// <summary>
        /// Raised with the last task that ended when no task is left running or waiting.
        /// </summary>
        public event Action<ITask<T>> Complete;

        private readonly object _sync = new object();
        private readonly int _width;
        private readonly LinkedList<T> _waiting = new LinkedList<T>();
        private readonly List<T> _running = new List<T>();
        private readonly List<int> _runningTimeStart = new List<int>();
        private bool _started;

        public TaskQueue(int width, TaskQueueMode mode)
        {
            _width = width;
        }

        /// <summary>
        /// Waiting plus running tasks.
        /// </summary>
        public int TaskCount
        {
            get
            {
                lock (_sync)
                {
                    return _waiting.Count + _running.Count;
                }
            }
        }

        public void Add(T task)
        {
            lock (_sync)
            {
                _waiting.AddLast(task);
            }
        }

        public void AddFront(T task)
        {
            lock (_sync)
            {
                _waiting.AddFirst(task);
            }
        }

        public void Start()
        {
            lock (_sync)
            {
                _started = true;
            }
            StartNext();
        }

        /// <summary>
        /// Stops the running tasks and drops the waiting ones.
        /// </summary>
        public void Stop()
        {
            List<T> running;
            lock (_sync)
            {
                _started = false;
                _waiting.Clear();
                running = new List<T>(_running);
                _running.Clear();
                _runningTimeStart.Clear();
            }

            foreach (var task in running)
            {
                task.Complete -= OnTaskEnd;
                task.Error -= OnTaskEnd;
                task.Stop();
            }
        }

        public ICollection<T> GetRunningTasks()
        {
            lock (_sync)
            {
                return new List<T>(_running);
            }
        }

        /// <summary>
        /// The whole seconds of Time.time at which each running task started, in the order of
        /// GetRunningTasks.
        /// </summary>
        public List<int> GetRunningTasksTimeStart()
        {
            lock (_sync)
            {
                return new List<int>(_runningTimeStart);
            }
        }

        private void StartNext()
        {
            while (true)
            {
                T task;
                lock (_sync)
                {
                    if (!_started || _running.Count >= _width || _waiting.Count == 0)
                    {
                        return;
                    }

                    task = _waiting.First.Value;
                    _waiting.RemoveFirst();
                    _running.Add(task);
                    _runningTimeStart.Add((int)Time.time);
                }

                task.Complete += OnTaskEnd;
                task.Error += OnTaskEnd;
                task.Start();
            }
        }

        private void OnTaskEnd(T task)
        {
            task.Complete -= OnTaskEnd;
            task.Error -= OnTaskEnd;

            bool dry;
            lock (_sync)
            {
                var index = _running.IndexOf(task);
                if (index < 0)
                {
                    return;
                }

                _running.RemoveAt(index);
                _runningTimeStart.RemoveAt(index);
                dry = _running.Count == 0 && _waiting.Count == 0;
            }

            if (dry && Complete != null)
            {
                Complete(task);
            }

            StartNext();
        }
    }
}
