/*
 * Base class for server calls: it builds a web request, loads it through a loader, retries
 * failures and routes the reply. Start builds either a POST with common fields plus those from the
 * overridable GenerateRequestFields, or a GET URL, then gets a loader from CreateLoader and
 * subscribes to its events. Failures are retried with delays from the shared helper until
 * MaxRetries is reached. On success the headers, body and parsed JSON are stored, and the request
 * goes to its own handler, else the shared handler, else straight to Complete. The helper, shared
 * handler, request counter and global time flag are static and shared by every instance, and
 * SetHelper must run before any Start.
 */
using System;
using System.Collections.Generic;
using Elravan.Network;
using Elravan.Common;
using Elravan.Log;
using Elravan.SharedLogic;
using Server;
using JsonFx.Json;

using Elravan.Network.WebRequestBridge;

using UnityEngine;

namespace Elravan.Server
{
    public class HttpRequest : ITask<HttpRequest>
    {
        /// <summary>
        /// Fallback used by every request that has no handler of its own.
        /// </summary>
        private static ResponseHandler _commonRespHandler;
        private ResponseHandler _respHandler;

        public static void SetCommonHandler(ResponseHandler respHandler)
        {
            HttpRequest._commonRespHandler = respHandler;
        }

        public void SetHandler(ResponseHandler respHandler)
        {
            this._respHandler = respHandler;
        }

        protected readonly string  _debugInfo;
        protected readonly string _method;

        protected RequestLoader    _request;
        /// <summary>
        /// -1 means no version; only a GET with a value of 0 or more asks the factory for a
        /// versioned URL.
        /// </summary>
        private readonly int _version = -1;

        /// <summary>
        /// Counts failed loads across retries; it picks the retry delay and is compared with the
        /// helper's MaxRetries.
        /// </summary>
        private int _currentLoadingAttempt;

        /// <summary>
        /// Set only once retries run out, and then it takes precedence over whatever code the
        /// loader reports.
        /// </summary>
        private LoaderErrorCode? _errorCode;

        protected UrlType Url { get; private set; }

        private bool _addTime;

        /// <summary>
        /// A shared counter: each send, retries included, takes the next value, so a retried
        /// request goes out with a new id.
        /// </summary>
        private static int _requestId = 1;
        
        private static bool _addTimeGlobal = true;

        protected static IHttpRequestHelper _helper;

        protected bool _printLoadedData = true;

        #region ITask<BaseRequest>

        public Dictionary<string, string> ResponseHeaders { get; private set; }
        
        public string ResponseBody { get; private set; }

        public Dictionary<string, object> JsonBody { get; private set; }

        public bool PrintLoadedData { get { return _printLoadedData; } set { _printLoadedData = value; } }

        #endregion

        #region IProcessingTask

        /// <summary>
        /// The private setter is never used here, so the value stays 0.
        /// </summary>
        public int Priority { get; private set; }
        public Action<HttpRequest> Complete { get; set; }
        public Action<HttpRequest> Error { get; set; }

        public LoaderErrorCode ErrorCode
        {
            // Precedence is the stored code after exhausted retries, then the current loader's
            // code, then Unknown before any send or once Stop has dropped the loader.
            get
            {
                if (_errorCode != null)
                {
                    return _errorCode.Value;
                }

                if (_request != null)
                {
                    return _request.ErrorCode;
                }

                return LoaderErrorCode.Unknown;
            }
        }

        #endregion

        public HttpRequest(UrlType url, string debugName)
        {
            _debugInfo = debugName;
            Url = url;
            // This is the default method; any value other than exactly "POST" takes the GET path
            // in SendWebRequest.
            _method = "POST";
        }

        public HttpRequest(UrlType url, string debugName, string method)
            : this(url, debugName)
        {
            _method = method;
        }

        public HttpRequest(UrlType url, string debugName, string method, int version)
            : this(url, debugName, method)
        {
            _version = version;
        }

        public static void DiableAddingTimeGlobal()
        {
            _addTimeGlobal = false;
        }

        protected void EnableAddingTime()
        {
            _addTime = true;
        }

        public static void SetHelper(IHttpRequestHelper helper)
        {
            _helper = helper;
        }

        public void Start()
        {
            SendWebRequest();
        }

        /// <summary>
        /// time is a delay in seconds: zero or less loads at once, otherwise the loader gets an
        /// absolute start of Time.time plus the delay.
        /// </summary>
        private void SendWebRequest(float time = 0f)
        {
            var request = _method == "POST" ? CreatePostRequest() : CreateGetRequest();
            
            // An empty URL stops here before any loader exists, so neither Complete nor Error is
            // raised for this attempt.
            if (string.IsNullOrEmpty(request.Url))
            {
                Tracer.LogWarning(
                    string.Format(
                        "Can't create request with following params:\nurl: {0}\nmethod: {1}\nversion: {2}", Url,
                        _method, _version), TagType.Network);
                return;
            }
            
            // Incremented after the fields were built, so the very first request sends requestId 1
            // and the next one sends 2.
            _requestId++;

            // Each attempt gets a fresh loader; subclasses override CreateLoader to keep a typed
            // reference to it.
            _request = CreateLoader();
            _request.Error += LoaderOnError;
            _request.Complete += LoaderOnComplete;
            if (time <= 0) _request.Load(request);
            else           _request.Load(request, Time.time + time);
            
        }

        protected virtual RequestLoader CreateLoader()
        {
            return new RawLoader(_debugInfo, PrintLoadedData);
        }

        private WebRequestBase CreatePostRequest()
        {
            var fields = GenerateBaseFields();
            var generatedFields = GenerateRequestFields();

            if (generatedFields != null)
            {
                fields.AddRange(generatedFields);
            }

            return WebRequestFactory.Instance.CreateWebRequest(_helper.GetUrl(Url), _helper, fields, new UrlRequestHeader[0]);
        }

        private WebRequestBase CreateGetRequest()
        {
            if (_version >= 0)
            {
                return WebRequestFactory.Instance.CreateWebRequest(_helper.GetUrl(Url), _version);
            }

            return WebRequestFactory.Instance.CreateWebRequest(_helper.GetUrl(Url));
        }

        private List<IHttpField> GenerateBaseFields()
        {
            var fields = new List<IHttpField>
                          {
                              new HttpVariable("platform", _helper.Platform),
                              new HttpVariable("version", _helper.Version),
                              new HttpVariable("lang", _helper.Lang),
                              new HttpVariable("requestId", _requestId.ToString())
                          };

            long time;

            // Because of short-circuiting, TryGetServerTime is only called when both this instance
            // and the global flag allow time, and createTime is added only if that call succeeds.
            if (_addTime && _addTimeGlobal && _helper.TryGetServerTime(out time))
            {
                fields.Add(new HttpVariable("createTime", time.ToString()));
            }

            return fields;
        }

        protected virtual List<IHttpField> GenerateRequestFields()
        {
            return null;
        }

        private void LoaderOnError(RequestLoader requestLoader)
        {
            // A cancelled load goes straight to Error, without retrying, disposing the web request
            // or counting an attempt.
            if (requestLoader.ErrorCode == LoaderErrorCode.Canceled)
            {
                if (Error != null)
                {
                    Error(this);
                }

                return;
            }

            requestLoader.WebRequest.Dispose();
            Tracer.Log("Dispose request", TagType.Network);

            // Unsubscribing keeps the failed loader from calling back after a new loader has
            // replaced it.
            requestLoader.Error -= LoaderOnError;
            requestLoader.Complete -= LoaderOnComplete;

            // With MaxRetries 2, failures at counts 0 and 1 retry after GetRetryDelay(0) and
            // GetRetryDelay(1), and the failure at count 2 reports ServerError.
            if (_currentLoadingAttempt < _helper.MaxRetries)
            {
                SendWebRequest(_helper.GetRetryDelay(_currentLoadingAttempt));

                Tracer.LogWarning(_currentLoadingAttempt + " net fail. retry after " + _helper.GetRetryDelay(_currentLoadingAttempt) + " seconds. (" + requestLoader.ActionName + ")\nError message: " + requestLoader.ErrorMessage, TagType.Network);
            }
            else
            {
                Tracer.LogError(_currentLoadingAttempt + " network fails. " + Url + ". " + requestLoader.ErrorCode, TagType.Network);

                _errorCode = LoaderErrorCode.ServerError;

                if (Error != null)
                {
                    Error(this);
                }
            }
            // Incremented after the delay was chosen, so the first retry uses the delay for
            // attempt 0.
            _currentLoadingAttempt++;
        }

        private void LoaderOnComplete(RequestLoader requestLoader)
        {
            requestLoader.Error    -= LoaderOnError;
            requestLoader.Complete -= LoaderOnComplete;

            ResponseHeaders = requestLoader.ResponseHeaders;
            ResponseBody = requestLoader.RawData;

            try
            {
                // A body that is not a JSON object gives null, and a parse exception is swallowed,
                // leaving JsonBody as it was; the raw text stays in ResponseBody.
                JsonBody = JsonReader.Deserialize(ResponseBody) as Dictionary<string, object>;
            }
            catch
            {
            }

            // The request's own handler takes precedence over the shared one; with neither,
            // Complete fires directly.
            if (_respHandler != null)
            {
                HandleResponse(_respHandler);
            }
            else if (_commonRespHandler != null)
            {
                HandleResponse(_commonRespHandler);
            }
            else if (Complete != null)
            {
                Complete(this);
            }
        }

        private void HandleResponse(ResponseHandler handler)
        {
            handler.HandleDone += RespHandlerOnHandleDone;
            handler.Handle(this);
        }

        /// <summary>
        /// Unsubscribes from both handlers since either may have been used. When keepProcessing is
        /// false, both callbacks are cleared, so this request raises neither Complete nor Error
        /// afterwards.
        /// </summary>
        private void RespHandlerOnHandleDone(bool keepProcessing)
        {
            if (_respHandler != null)
            {
                _respHandler.HandleDone -= RespHandlerOnHandleDone;
            }
            if (_commonRespHandler != null)
            {
                _commonRespHandler.HandleDone -= RespHandlerOnHandleDone;
            }

            if (keepProcessing)
            {
                if (Complete != null)
                {
                    Complete(this);
                }
            }
            else
            {
                Complete = null;
                Error = null;
            }
        }

        /// <summary>
        /// Detaches and closes the current loader and drops it, so no callback comes from that
        /// loader afterwards and ErrorCode falls back to Unknown unless retries had run out.
        /// </summary>
        public void Stop()
        {
            if (_request != null)
            {
                _request.Error -= LoaderOnError;
                _request.Complete -= LoaderOnComplete;
                _request.Close();
                _request = null;
            }
        }
    }
}
