/*
 * Sends one named server command with its params as a ServerCommandRequest and turns the reply
 * into Complete or Error callbacks. Start fetches a fresh command id and time on every attempt, so
 * retries after ClanLocked or LongDeliveryTime go out as new requests. Any other error reply, a
 * missing body or a failed request leads to an empty BatchRequest, and Error fires once that batch
 * finishes either way. A timeout with no body fires Error at once. Stop detaches and stops both
 * requests and drops the Complete and Error handlers.
 */
using System;
using System.Collections.Generic;
using JsonFx.Json;
using Elravan.Common;
using Elravan.Log;
using Elravan.Network;
using Elravan.Server.Result;
using Elravan.SharedLogic;

namespace Elravan.Server
{
    public class ServerCommandTask : IProcessingTask
    {
        /// <summary>
        /// Called once per attempt in Start, giving the id and time stamped on that
        /// ServerCommandRequest.
        /// </summary>
        public delegate void GetServerCommandParams(out int commandId, out long commandTime);

        /// <summary>
        /// With only ClanLocked replies, five sends go out: the first plus four retries.
        /// _clanLockedRetries is never reset by Start, so the count spans the task's whole life.
        /// </summary>
        internal const int MaxClanLockedRetries = 5;

        private readonly string _sessionId;
        private GetServerCommandParams _getParams;
        private readonly string _name;
        private readonly string _params;

        private ServerCommandRequest _request;
        private BatchRequest _batchRequest;

        private int _clanLockedRetries;

        /// <summary>
        /// The handler set through ErrorUnique, kept so the setter can remove it from Error before
        /// adding a replacement.
        /// </summary>
        private Action<IProcessingTask> _errorUnique;

        public ServerCommandTask(string sessionId, GetServerCommandParams getParams, string name, string @params)
        {
            _sessionId = sessionId;
            _getParams = getParams;
            _name = name;
            _params = @params;
        }

        /// <summary>
        /// A handler added while a request exists is called at once. Because InvokeStartedEvent
        /// clears _started after firing, each handler runs at most once.
        /// </summary>
        public event Action<IProcessingTask> Started
        {
            add
            {
                _started += value;

                if (_request != null)
                {
                    InvokeStartedEvent();
                }
            }
            remove { _started -= value; }
        }

        private Action<IProcessingTask> _started { get; set; }

        public Action<IProcessingTask> Complete { get; set; }

        public Action<IProcessingTask> Error { get; set; }

        public int Priority
        {
            get { return 0; }
        }

        public Dictionary<string, object> Response { get; private set; }

        public RequestResult Result { get; private set; }

        public Dictionary<string, object> Changes { get; private set; }

        /// <summary>
        /// Only detaches this task's handlers; unlike Stop, it neither stops the requests nor drops
        /// Complete and Error.
        /// </summary>
        public void Clear()
        {
            if (_request != null)
            {
                ClearRequestEvents(_request);
            }

            if (_batchRequest != null)
            {
                ClearBatchRequestEvents(_batchRequest);
            }
        }

        public void Start()
        {
            Tracer.Log("Sending server command: " + _name, TagType.SERVER_COMMAND);

            int commandId;
            long commandTime;
            _getParams(out commandId, out commandTime);
            // A retry starts without the error code of the attempt before it.
            Result = null;

            _request = new ServerCommandRequest(_sessionId, commandId, commandTime, _name, _params);
            _request.Complete += OnRequestComplete;
            _request.Error += OnRequestError;
            // _request is already set here, so Started handlers added from now on fire at once
            // through the add accessor.
            InvokeStartedEvent();

            _request.Start();
        }

        private void InvokeStartedEvent()
        {
            if (_started != null)
            {
                _started(this);
            }

            _started = null;
        }

        public void Stop()
        {
            if (_request != null)
            {
                ClearRequestEvents(_request);
                _request.Stop();
            }
            _request = null;

            if (_batchRequest != null)
            {
                ClearBatchRequestEvents(_batchRequest);
                _batchRequest.Stop();
            }
            _batchRequest = null;

            Complete = null;
            Error = null;
        }

        private void ClearRequestEvents(HttpRequest request)
        {
            request.Complete -= OnRequestComplete;
            request.Error -= OnRequestError;
        }

        private void ClearBatchRequestEvents(HttpRequest request)
        {
            request.Complete -= OnBatchComplete;
            request.Error -= OnBatchError;
        }

        private void OnRequestComplete(HttpRequest request)
        {
            ClearRequestEvents(request);

            Response = _request.JsonBody;

            if (Response == null)
            {
                OnRequestError(request);
                return;
            }

            // Any reply with an error key skips Complete. For example, error 0 (None) hits the
            // default branch, and OnRequestError turns it into UnknownError.
            if (Response.ContainsKey("error"))
            {
                Result = JsonReader.CoerceType<RequestResult>(Response);
                switch (Result.Error)
                {
                    case ServerError.ClanLocked:
                        // Example: ClanLocked replies one to four restart with counts 1 to 4; the
                        // fifth makes 5 >= 5 and fails with Result.Error still ClanLocked.
                        _clanLockedRetries++;
                        if (_clanLockedRetries >= MaxClanLockedRetries)
                        {
                            OnRequestError(request);
                        } else {
                            Start();    
                        }
                        break;
                    case ServerError.LongDeliveryTime:
                        // Restarts after the global switch on HttpRequest without touching the
                        // ClanLocked count; this branch has no limit of its own.
                        HttpRequest.DiableAddingTimeGlobal();
                        Start();
                        break;
                    default:
                        OnRequestError(request);
                        break;
                }

                return;
            }

            if (Complete != null)
            {
                Complete(this);
            }
        }

        private void OnRequestError(HttpRequest request)
        {
            if (request != null)
            {
                ClearRequestEvents(request);
            }
            // A server code set in OnRequestComplete is kept; a transport failure or null body,
            // where Start left Result null, becomes UnknownError.
            if (Result == null || Result.Error == ServerError.None)
            {
                Result = new RequestResult { Error = ServerError.UnknownError };
            }
            if (request != null && request.ResponseBody != null)
            {
                Tracer.LogWarning("Server command error: " + request.ResponseBody, TagType.SERVER_COMMAND);
            }
            else
            {
                // A timeout with no body reports Error directly and skips the batch; any other
                // failure without a body falls through to SendBatch.
                if (request != null && request.ErrorCode == LoaderErrorCode.Timeout)
                {
                    Tracer.LogWarning("Server command error: request timed out", TagType.SERVER_COMMAND);
                    Result.Error = ServerError.Timeout;
                    if (Error != null)
                    {
                        Error(this);
                    }
                    return;
                }
                else
                {
                    Tracer.LogWarning("empty response", TagType.SERVER_COMMAND);
                }
            }
            SendBatch();
        }

        /// <summary>
        /// Sends a batch on the same session with an empty item list and both flags false; its
        /// outcome only decides which Response goes with Error.
        /// </summary>
        private void SendBatch()
        {
            Tracer.Log("Sending batch after server command error", TagType.SERVER_COMMAND);

            _batchRequest = new BatchRequest(_sessionId, new List<BatchItem>(), false, false);
            _batchRequest.Complete += OnBatchComplete;
            _batchRequest.Error += OnBatchError;

            _batchRequest.Start();
        }

        private void OnBatchComplete(HttpRequest request)
        {
            Tracer.Log("Send batch after server command error complete: " + request.ResponseBody, TagType.SERVER_COMMAND);
            // Error handlers now read the batch reply in Response, not the failed command's reply.
            Response = request.JsonBody;
            if (Error != null)
            {
                Error(this);
            }
        }

        private void OnBatchError(HttpRequest request)
        {
            Tracer.Log("Send batch after server command error failed: " + request.ResponseBody, TagType.SERVER_COMMAND);
            if (Error != null)
            {
                Error(this);
            }
        }

        /// <summary>
        /// Assigning replaces the previous unique handler on Error instead of stacking it; other
        /// Error handlers stay attached.
        /// </summary>
        public Action<IProcessingTask> ErrorUnique
        {
            get { return _errorUnique; }
            set
            {
                if (_errorUnique != null)
                {
                    Error -= _errorUnique;
                }
                _errorUnique = value;
                Error += _errorUnique;
            }
        }
    }
}
