/*
 * Wraps one InitRequest as a queue task whose response decides between Complete and Error. A reply
 * succeeds only if it parses, has no "error" key and contains both "sessionId" and "state". The
 * task does not read those values itself; callers get the parsed body through Response. Result
 * separates a server-reported error, coerced from the body, from UnknownError for transport
 * failures and malformed replies.
 */
using System;
using System.Collections.Generic;
using Elravan.Common;
using Elravan.Log;
using Elravan.Network;
using Elravan.Server.Result;
using JsonFx.Json;

namespace Elravan.Server
{
	public class SendInitTask : IProcessingTask
    {
        public Action<IProcessingTask> Complete { get; set; }

        public Action<IProcessingTask> Error { get; set; }

        public int Priority { get { return 0; } }

        public Dictionary<string, object> Response { get; private set; }
        public Elravan.Server.Result.RequestResult Result { get; private set; }

        private readonly string _userId;
        private readonly string _authKey;
        private readonly string _logicBuildId;

        private InitRequest _request;

        public SendInitTask(string userId, string authKey, string logicBuildId)
        {
            _userId = userId;
            _authKey = authKey;
            _logicBuildId = logicBuildId;
        }

        public void Start()
        {
            _request = new InitRequest(_userId, _authKey, _logicBuildId);
            // Disabled here while OnRequestComplete logs the raw body itself.
            _request.PrintLoadedData = false;
            _request.Complete += OnRequestComplete;
            _request.Error += OnRequestError;
            _request.Start();
        }

        /// <summary>
        /// Only detaches handlers; Stop also stops the request and drops the callbacks.
        /// </summary>
        public void Clear()
        {
            if (_request == null)
                return;

            _request.Complete -= OnRequestComplete;
            _request.Error -= OnRequestError;
        }

        public void Stop()
        {
            if (_request != null)
            {
                _request.Complete -= OnRequestComplete;
                _request.Error -= OnRequestError;
                _request.Stop();
            }
            _request = null;
            Complete = null;
            Error = null;
        }

        private void OnRequestComplete(HttpRequest request)
        {
            // Detaches before any branch, so both handlers are gone whichever way the reply is
            // judged.
            _request.Complete -= OnRequestComplete;
            _request.Error -= OnRequestError;

            Tracer.Log("Init received: " + request.ResponseBody, TagType.Processing);

            Response = _request.JsonBody;
            if (Response == null)
            {
                OnRequestError(request);
                return;
            }

            if (Response.ContainsKey("error"))
            {
                // Error is raised directly so the server's code survives; going through
                // OnRequestError would replace it with UnknownError.
                Result = JsonReader.CoerceType<Result.RequestResult>(Response);
                if (Error != null)
                    Error(this);
                return;
            }

            // A reply lacking either key counts as malformed and becomes UnknownError.
            if (!Response.ContainsKey("sessionId") || !Response.ContainsKey("state"))
            {
                OnRequestError(request);
                return;
            }

            Result = new Result.RequestResult { Error = ServerError.None };

            if (Complete != null)
                Complete(this);
        }

        private void OnRequestError(HttpRequest request)
        {
            _request.Complete -= OnRequestComplete;
            _request.Error -= OnRequestError;

            Result =  new Result.RequestResult { Error = ServerError.UnknownError };

            if (Error != null)
                Error(this);
        }
    }
}
