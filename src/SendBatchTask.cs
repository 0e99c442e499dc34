/*
 * Sends the pending contents of a BatchStorage as one BatchRequest and reports through the
 * Complete and Error callbacks that ProcessingQueue assigns. Start consumes the stored items into
 * _batch, and both the success path and the error path call ClearConsumed. A server error in the
 * JSON body selects either a resend (hash mismatch, clan lock, long delivery time) or the error
 * path. When the task is built with unsent set, failures end in Complete instead of Error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Elravan.Common;
using Elravan.Log;
using Elravan.Network;
using Elravan.Server.Result;
using Elravan.SharedLogic;
using JsonFx.Json;

namespace Elravan.Server
{
	public class SendBatchTask : IProcessingTask
	{
        public Action<IProcessingTask> Complete { get; set; }

        public Action<IProcessingTask> Error { get; set; }

        public int Priority { get { return 0; } }

        public Dictionary<string, object> Response { get; private set; }
        public Elravan.Server.Result.RequestResult Result { get; private set; }

        /// <summary>
        /// True for fail-safe sends, whose failures are reported through Complete.
        /// </summary>
        public bool SafeFail { get { return _unsent; } }

        private readonly string _sessionId;
        private readonly BatchStorage _batchStorage;
        private readonly bool _unsent;

        private BatchRequest _request;
        private List<BatchItem> _batch;
        private bool _force;
        /// <summary>
        /// Counts ClanLocked replies for this batch against ServerCommandTask.MaxClanLockedRetries.
        /// </summary>
        private int _clanLockedRetries;

        public SendBatchTask(string sessionId, BatchStorage batchStorage, bool unsent, bool force)
        {
            _sessionId = sessionId;
            _batchStorage = batchStorage;
            _unsent = unsent;
            _force = force;
        }

        /// <summary>
        /// Only detaches request handlers; unlike Stop, it neither stops the request nor drops this
        /// task's callbacks.
        /// </summary>
        public void Clear()
        {
            if(_request != null)
                ClearRequestEvents(_request);
        }

        public void Start()
        {
            // Unforced with nothing stored, the task completes synchronously without sending or
            // touching storage.
            if (!_force && _batchStorage.Count == 0)
            {
                if (Complete != null)
                    Complete(this);
                return;
            }

            // Every resend below reuses this list, so each retry sends exactly these items.
            _batch = _batchStorage.Consume();

            StringBuilder sb = new StringBuilder(string.Format("Sending batch ({0}) [", _batch.Count));
            for (int i = 0; i < _batch.Count; i++)
            {
                if (i != 0) sb.Append(",");
                sb.Append(_batch[i].CommandName);
            }
            sb.Append("]");

            Tracer.Log(sb, TagType.Processing);

            _request = new BatchRequest(_sessionId, _batch, includeDescription: false, unsent: _unsent);
            _request.Complete += OnNormalBatchRequestComplete;
            _request.Error += OnBatchRequestError;
            _request.Start();
        }

        public void Stop()
        {
            if (_request != null)
            {
                ClearRequestEvents(_request);
                _request.Stop();
            }
            _request = null;
            // With the callbacks nulled, a stopped task never reports back to the queue.
            Complete = null;
            Error = null;
        }

        private void ClearRequestEvents(HttpRequest request)
        {
            request.Complete -= OnNormalBatchRequestComplete;
            // Also removes OnBatchRequestError from Complete, where the hash-mismatch resend
            // attaches it.
            request.Complete -= OnBatchRequestError;
            request.Error -= OnBatchRequestError;
        }

        private void OnNormalBatchRequestComplete(HttpRequest request)
        {
            ClearRequestEvents(request);

            // A missing parsed body is treated as a failed request.
            Response = _request.JsonBody;
            if (Response == null)
            {
                OnBatchRequestError(request);
                return;
            }

            if (Response.ContainsKey("error"))
            {
                Result = JsonReader.CoerceType<Result.RequestResult>(Response);
                switch (Result.Error)
                {
                    case ServerError.HashMismatch:
                        // The retry sends the items with their descriptions; its completion goes to the
                        // error path, so the batch is never reported as successful.
                        _request = new BatchRequest(_sessionId, _batch, includeDescription: true, unsent: _unsent);
                        _request.Complete += OnBatchRequestError;
                        _request.Error += OnBatchRequestError;
                        _request.Start();
                        break;

                    case ServerError.ClanLocked:
                        // If MaxClanLockedRetries were 3, the first and second ClanLocked replies
                        // would resend and the third would give up, so at most three requests go
                        // out.
                        _clanLockedRetries++;
                        if (_clanLockedRetries < ServerCommandTask.MaxClanLockedRetries)
                        {
                            // Cleared so that a later success leaves no stale error and a later
                            // failure gets a fresh Result.
                            Result = null;
                            _request = new BatchRequest(_sessionId, _batch, includeDescription: false, unsent: _unsent);
                            _request.Complete += OnNormalBatchRequestComplete;
                            _request.Error += OnBatchRequestError;
                            _request.Start();
                        }
                        else
                        {
                            OnBatchRequestError(request); 
                        }
                        break;

                    // Reported like any other server error: consumed items are cleared and Error
                    // fires.
                    case ServerError.DuplicatedCommandId:
                        OnBatchRequestError(request);
                        break;

                    case ServerError.LongDeliveryTime:
                        // Unlike ClanLocked, this resend is not counted against any limit.
                        HttpRequest.DiableAddingTimeGlobal();
                        Result = null;
                        _request = new BatchRequest(_sessionId, _batch, includeDescription: false, unsent: _unsent);
                        _request.Complete += OnNormalBatchRequestComplete;
                        _request.Error += OnBatchRequestError;
                        _request.Start();
                        break;

                    default:
                        OnBatchRequestError(request);
                        break;
                }
                return;
            }

            // Consumed items leave storage only here, after the server accepted the batch.
            _batchStorage.ClearConsumed();

            if (Complete != null)
                Complete(this);
        }

        private void OnBatchRequestError(HttpRequest request)
        {
            ClearRequestEvents(request);
            // Keeps a server error set from the body and otherwise records UnknownError, so Result
            // is never None when this path reports.
            if(Result == null || Result.Error == ServerError.None)
            {
                Result = new RequestResult {Error = ServerError.UnknownError};
            }
            // Consumed items are dropped on failure too, so the next send does not resend this
            // batch.
            _batchStorage.ClearConsumed();

            if (_unsent)
            {
                if (Complete != null)
                    Complete(this);
            }
            else
            {
                if (request != null && request.ResponseBody != null)
                {
                    var bodyMsg = $"Send batch error: {request.ResponseBody}";
                    try
                    {
                        // Parse failures fall into the empty catch and keep the generic message.
                        // For hashMismatch, the server's message is logged as a warning with
                        // literal backslash-n turned into line breaks, and the error log keeps
                        // only the code.
                        var json = JsonReader.Deserialize(_request.ResponseBody) as Dictionary<string, object>;
                        if (json.ContainsKey("error") && (string)json["error"] == "hashMismatch" && json.ContainsKey("message"))
                        {
                            Tracer.LogWarning("Batch difference: \n" + ((string)json["message"]).Replace("\\n", "\n"), TagType.Processing);

                            bodyMsg = "Send batch error: {\"error\":\"hashMismatch\"}";
                        }
                    }
                    catch (Exception)
                    {
                    }

                    Tracer.LogError(bodyMsg, TagType.Processing);
                }
                else
                {
                    Tracer.LogWarning("empty response", TagType.Processing);
                }

                if (Error != null)
                    Error(this);
            }
        }
    }
}
