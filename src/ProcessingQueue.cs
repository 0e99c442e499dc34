/*
 * Funnels the client's server traffic through one TaskQueue. Batched commands collect in a
 * BatchStorage, and a SendBatchTask flushes them when the count reaches the batch size, when the
 * timer fires, on ping, or before a switch, init or server command is sent. Each send method
 * builds a task, wires its Started, Complete and Error callbacks to private handlers that
 * unsubscribe and re-raise them as this class's events, then adds the task and starts the queue.
 * It then tells the optional processing listener which URL type was used. The session id is
 * persisted in PlayerPrefs and copied into each task when the task is built, so SetSessionId must
 * precede the sends that need the new id.
 */
using System;
using System.Collections.Generic;
using Elravan.Common;
using Elravan.Log;
using Elravan.Network;
using Elravan.SharedLogic;
using UnityEngine;
using Timer = Elravan.Common.Timer;

namespace Elravan.Server
{
    public class ProcessingQueue
    {
        /// <summary>
        /// Raised from OnBatchTaskComplete, which batch tasks and server command tasks both
        /// subscribe to.
        /// </summary>
        public event Action<IProcessingTask> BatchTaskComplete;
        public event Action<IProcessingTask> SwitchRoomTaskStarted;
        public event Action<IProcessingTask> SwitchRoomTaskComplete;
        public event Action<IProcessingTask> ProcessingTaskError;

        /// <summary>
        /// Raised by ExecuteCommand only when the command joined a queue that already held work,
        /// and by ExecuteServicesCommand whenever tasks remain after starting.
        /// </summary>
        public event Action CommandQueued;

        public event Action QueueComplete;

        /// <summary>
        /// Threshold checked in AddBatchItem after each store.
        /// </summary>
        private readonly int _batchSize;
        private readonly BatchStorage _batchStorage;
        private readonly TaskQueue<IProcessingTask> _queue;
        private readonly float _sendInterval;

        /// <summary>
        /// Number of DisableAutoSending tokens not yet disposed. While it is above zero, the
        /// size-threshold and timer sends are skipped; explicit SendBatch, SendPing and the flushes
        /// before switch or commands ignore it.
        /// </summary>
        private int _autoSendDisableCount;

        private readonly string _userId;
        private readonly string _authKey;
        private string _sessionId;

        private global::Server.IProcessingListener _processingListener;

        /// <param name="batchSize"> Автоматически отсылать батч на сервер, если в хранилище накопилось батчей на эту величину.</param>
        /// <param name="sendInterval"> В секундах. Автоматически отсылать батч на сервер, если последняя отсылка с прошлого отсыла прошло более sendInterval секунд.</param>
        public ProcessingQueue(int batchSize, string userId, string authKey, float sendInterval = 0)
        {
            _batchSize = batchSize;
            _batchStorage = new BatchStorage();
            _queue = new TaskQueue<IProcessingTask>(1, TaskQueueMode.Default);
            // The inner queue's completion is forwarded unchanged as QueueComplete.
            _queue.Complete += OnIntenalQueueComplete;

            _userId = userId;
            _authKey = authKey;

            // Restores the id saved by SetSessionId in an earlier run; it is empty when none was
            // saved.
            _sessionId = PlayerPrefs.GetString("sessionId", String.Empty);

            _sendInterval = sendInterval;
        }

        private void OnIntenalQueueComplete(ITask<IProcessingTask> task)
        {
            if (QueueComplete != null)
                QueueComplete();
        }

        public void SetProcessingListener(global::Server.IProcessingListener listener)
        {
            _processingListener = listener;
        }

        public void SetSessionId(string sessionId)
        {
            _sessionId = sessionId;
            // Saved under the same key the constructor reads, so the id survives a restart.
            PlayerPrefs.SetString("sessionId", _sessionId);
            PlayerPrefs.Save();
        }
        
        /// <summary>
        /// Tokens nest: two calls need two disposals before auto-sending resumes, with the count
        /// going 2, then 1, then 0.
        /// </summary>
        public IDisposable DisableAutoSending()
        {
            _autoSendDisableCount++;
            return new DisableAutoSendingToken(this);
        }

        /// <summary>
        /// Its only effect is to decrement the owner's counter once.
        /// </summary>
        private class DisableAutoSendingToken : IDisposable
        {
            ProcessingQueue _queue;

            private bool _disposed = false;

            public DisableAutoSendingToken(ProcessingQueue queue)
            {
                _queue = queue;
            }

            public void Dispose()
            {
                // Guards the counter so that disposing one token twice cannot re-enable sending
                // while another token is still held.
                if (_disposed)
                {
                    Log.Tracer.LogWarning("ProcessingQueue.DisableAutoSendingToken.Dispose called twice!", TagType.Processing);
                    return;
                }

                _disposed = true;
                _queue._autoSendDisableCount--;
            }
        }

        public void StartGenericTask(Action<Action> action)
        {
            var task = new GenericProcessingTask(action);
            _queue.Add(task);
            _queue.Start();
        }

        public void ExecuteCommand<T>(string name, T args, Action<object> callback, ExecuteCommandDelegate<T> execute)
        {
            // Sampled before Add. With 0 tasks beforehand no event fires; with 2 tasks beforehand
            // CommandQueued fires if tasks remain after Start.
            var emptyQueue = _queue.TaskCount == 0;
            var task = new ExecuteCommandTask<T>(name, args, callback, execute);
            _queue.Add(task);
            _queue.Start();

            if (_queue.TaskCount > 0 && !emptyQueue && CommandQueued != null)
                    CommandQueued();
        }

        public void ExecuteServicesCommand<T>(string name, T args, Action<object> callback, ExecuteCommandDelegate<T> execute)
        {
            // Flushes pending items around the services command. Because unsent is false, a
            // failure raises Error, not Complete.
            SendBatchTask sendBatchTask = new SendBatchTask(_sessionId, _batchStorage, unsent: false, force: false);
            sendBatchTask.Complete += OnBatchTaskComplete;
            sendBatchTask.Error += OnProcessingTaskError;
            _queue.AddFront(sendBatchTask);

            if (_processingListener != null)
                _processingListener.ProcessingAction(UrlType.Batch);

            var task = new ExecuteCommandTask<T>(name, args, callback, execute);
            // Added to the front after the batch send. If AddFront inserts at the head, the
            // command therefore sits ahead of that flush.
            _queue.AddFront(task);

            _queue.Start();

            if (_queue.TaskCount > 0 && CommandQueued != null)
                CommandQueued();
        }

        public void AddBatchItem(BatchItem item)
        {
            Tracer.Log("Storing command in batch: " + item.ToJson(true), TagType.Processing);
            _batchStorage.Store(item);
            // With batchSize 10, the tenth stored item triggers the send; a batchSize of 0 or less
            // triggers it on every item.
            if (_batchStorage.Count >= _batchSize)
                SendBatchAuto();
        }

        private void SendBatchAuto()
        {
            if (_autoSendDisableCount > 0)
                return;
            SendBatch();
        }

        public SendInitTask SendInit(bool sendBatch, string logicBuildId)
        {
            // failSafe and force are both true, so this flush goes out even with empty storage.
            // Its failure is reported as Complete rather than ProcessingTaskError.
            if (sendBatch)
                SendBatch(true, true);

            // Runs on every SendInit call and creates a timer only when the interval is positive.
            StartSendingTimer();

            var task = new SendInitTask(_userId, _authKey, logicBuildId);
            _queue.Add(task);
            _queue.Start();

            if (_processingListener != null)
                _processingListener.ProcessingAction(UrlType.Init);

            return task;
        }

        /// <summary>
        /// The public overload always sends with failSafe false, so failures raise
        /// ProcessingTaskError.
        /// </summary>
        public SendBatchTask SendBatch(bool force = false, Action<SendBatchTask> preAddAction = null)
        {
            return SendBatch(false, force, preAddAction);
        }

        /// <summary>
        /// Forced, so SendBatchTask.Start issues a request even when storage is empty; that is what
        /// turns a batch send into a ping.
        /// </summary>
        public SendBatchTask SendPing()
        {
            return SendBatch(false, true);
        }

        public SendSwitchTask SendSwitch(string mapId, bool isNpc)
        {
            // Unforced flush: with empty storage the batch task completes at once without a
            // request, so any pending commands precede the switch.
            SendBatch();
            var task = new SendSwitchTask(_sessionId, mapId, isNpc);
            task.Started += OnSwitchRoomTaskStarted;
            task.Complete += OnSwitchRoomTaskComplete;
            task.Error += OnProcessingTaskError;
            _queue.Add(task);
            _queue.Start();

            if (_processingListener != null)
                _processingListener.ProcessingAction(UrlType.Switch);

            return task;
        }

        /// <summary>
        /// No callbacks are wired here, so the task's outcome reaches neither this class's events
        /// nor the listener.
        /// </summary>
        public void SendCustomTask(IProcessingTask task)
        {
            _queue.Add(task);
            _queue.Start();
        }

        private SendBatchTask SendBatch(bool failSafe, bool force, Action<SendBatchTask> preAddAction = null)
        {
            SendBatchTask task = new SendBatchTask(_sessionId, _batchStorage, failSafe, force);
            task.Complete += OnBatchTaskComplete;
            task.Error += OnProcessingTaskError;
            // Runs before the task is queued, so callers can attach their own handlers before it
            // can start.
            if (preAddAction != null)
                preAddAction(task);
            _queue.Add(task);
            _queue.Start();

            if (_processingListener != null)
                _processingListener.ProcessingAction(UrlType.Batch);

            return task;
        }

        private void OnBatchTaskComplete(IProcessingTask task)
        {
            // Handlers detach themselves, so a finished task no longer holds this queue's
            // handlers.
            task.Complete -= OnBatchTaskComplete;
            task.Error -= OnProcessingTaskError;

            if (BatchTaskComplete != null)
                BatchTaskComplete(task);
        }

        private void OnSwitchRoomTaskStarted(SendSwitchTask task)
        {
            task.Started -= OnSwitchRoomTaskStarted;

            if (SwitchRoomTaskStarted != null)
                SwitchRoomTaskStarted(task);
        }

        private void OnSwitchRoomTaskComplete(IProcessingTask task)
        {
            task.Complete -= OnSwitchRoomTaskComplete;
            task.Error -= OnProcessingTaskError;

            if (SwitchRoomTaskComplete != null)
                SwitchRoomTaskComplete(task);
        }
        private void OnProcessingTaskError(IProcessingTask task)
        {
            // Shared by batch, switch and server command tasks, so it removes both possible
            // Complete handlers; removing a handler that was never added does nothing.
            task.Complete -= OnBatchTaskComplete;
            task.Complete -= OnSwitchRoomTaskComplete;
            task.Error -= OnProcessingTaskError;

            // Relies on Result being set. The batch, init and switch tasks all set it before
            // raising Error.
            Tracer.Log(task.GetType() +" error: "+ task.Result.Error + " \n msg: " + task.Result.Message, TagType.Processing);

            if (ProcessingTaskError != null)
                ProcessingTaskError(task);
        }

        private void StartSendingTimer()
        {
            if (_sendInterval <= 0)
                return;

			// A zero or negative interval (the default) returns early above, so timed sending is
			// off unless an interval is given.
			Timer.Create(_sendInterval, OnSendBatchByTimer, allowsDuplicates: true);
        }

        private void OnSendBatchByTimer()
        {
            // Timed sends skip empty storage and still respect DisableAutoSending tokens.
            if (_batchStorage.Count > 0)
                SendBatchAuto();
        }

        public void Uninit()
        {
            // Clear detaches each running task's request handlers before the queue stops, so late
            // responses no longer reach those tasks.
            foreach (var runningTask in GetRunningTasks())
            {
                runningTask.Clear();
            }

            _queue.Stop();
        }

        public ServerCommandTask SendServerCommand(ServerCommandTask.GetServerCommandParams getParams, string name, string @params, Action<ServerCommandTask> preAddAction = null)
        {
            // Flushes pending batch items first, so they are queued ahead of the server command.
            SendBatch();
            var task = new ServerCommandTask(_sessionId, getParams, name, @params);
            task.Complete += OnBatchTaskComplete;
            task.Error += OnBatchTaskComplete;
            task.Error += OnProcessingTaskError;
            preAddAction?.Invoke(task);
            _queue.Add(task);
            _queue.Start();
            if (_processingListener != null)
            {
                _processingListener.ProcessingAction(UrlType.ServerCommand);
            }

            return task;
        }

        public ICollection<IProcessingTask> GetRunningTasks()
        {
            return _queue.GetRunningTasks();
        }

        public List<int> GetRunningTasksTimeStart()
        {
            return _queue.GetRunningTasksTimeStart();
        }

    }
}
