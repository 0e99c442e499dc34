/*
 * Wraps one SwitchRequest for a map id and NPC flag as a queue task. Start issues the request and
 * raises Started immediately, before any reply; ProcessingQueue re-raises this as
 * SwitchRoomTaskStarted. A reply succeeds only if it parses, has no "error" key and contains
 * "state". Server errors keep their coerced code in Result, while transport failures and malformed
 * replies become UnknownError.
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
	public class SendSwitchTask : IProcessingTask
    {
        public Action<SendSwitchTask> Started { get; set; }

        public Action<IProcessingTask> Complete { get; set; }

        public Action<IProcessingTask> Error { get; set; }

        public int Priority { get { return 0; } }

        public Dictionary<string, object> Response { get; private set; }
        public Elravan.Server.Result.RequestResult Result { get; private set; }

        private readonly string _sessionId;
        private readonly string _mapId;
        private readonly bool _isNpc;

        private SwitchRequest _request;

        public SendSwitchTask(string sessionId, string mapId, bool isNpc)
        {
            _sessionId = sessionId;
            _mapId = mapId;
            _isNpc = isNpc;
        }

        public void Start()
        {
            Tracer.Log("Sending switch", TagType.Processing);

            _request = new SwitchRequest(_sessionId, _mapId, _isNpc);
            _request.Complete += OnRequestComplete;
            _request.Error += OnRequestError;
            _request.Start();

            // Raised after the request is issued, so handlers see the switch already in flight.
            if (Started != null)
                Started(this);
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
            _request.Complete -= OnRequestComplete;
            _request.Error -= OnRequestError;

            Tracer.Log("Switch recieved : " + request.ResponseBody, TagType.Processing);

            Response = _request.JsonBody;
            if (Response == null)
            {
                OnRequestError(request);
                return;
            }

            if (Response.ContainsKey("error"))
            {
                // Raises Error directly so the server's code is kept instead of becoming
                // UnknownError.
                Result = JsonReader.CoerceType<Result.RequestResult>(Response);
                if (Error != null)
                    Error(this);
                return;
            }

            // Without "state" the reply is treated as malformed.
            if (!Response.ContainsKey("state"))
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

            // Overwrites any earlier Result, so every non-server failure reads as UnknownError.
            Result = new Result.RequestResult { Error = ServerError.UnknownError };

            if (Error != null)
                Error(this);
        }
    }
}
