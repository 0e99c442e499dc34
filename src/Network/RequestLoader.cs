using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Elravan.Log;
using Elravan.Network.WebRequestBridge;
using UnityEngine;

namespace Elravan.Network
{
    /// <summary>
    /// Sends one WebRequestBase without blocking the caller and keeps the reply's body and
    /// headers. Complete is raised on a 2xx reply, Error otherwise. The events of all loaders are
    /// raised one at a time, as they would be on the engine's main thread, so a handler that
    /// starts another load finishes before that load reports.
    /// </summary>
    public abstract class RequestLoader
    {
        private static readonly HttpClient _client = new HttpClient();
        private static readonly object _eventSync = new object();

        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly bool _printLoadedData;

        public event Action<RequestLoader> Complete;
        public event Action<RequestLoader> Error;

        protected RequestLoader(string actionName, bool printLoadedData)
        {
            ActionName = actionName;
            _printLoadedData = printLoadedData;
        }

        public string ActionName { get; private set; }

        public WebRequestBase WebRequest { get; private set; }

        public string RawData { get; private set; }

        public Dictionary<string, string> ResponseHeaders { get; private set; }

        public string ErrorMessage { get; private set; }

        public LoaderErrorCode ErrorCode { get; private set; }

        public void Load(WebRequestBase request)
        {
            Load(request, Time.time);
        }

        /// <summary>
        /// Sends the request once Time.time reaches atTime.
        /// </summary>
        public void Load(WebRequestBase request, float atTime)
        {
            WebRequest = request;
            var delay = TimeSpan.FromSeconds(Math.Max(0f, atTime - Time.time));
            Task.Run(() => SendAsync(delay));
        }

        /// <summary>
        /// Cancels the load; one still running ends in Error with LoaderErrorCode.Canceled.
        /// </summary>
        public void Close()
        {
            _cancel.Cancel();
        }

        private async Task SendAsync(TimeSpan delay)
        {
            try
            {
                await Task.Delay(delay, _cancel.Token);
                using (var response = await _client.SendAsync(WebRequest.CreateMessage(), _cancel.Token))
                {
                    RawData = await response.Content.ReadAsStringAsync(_cancel.Token);
                    ResponseHeaders = response.Headers.Concat(response.Content.Headers)
                        .ToDictionary(header => header.Key, header => string.Join(", ", header.Value));

                    if (_printLoadedData)
                    {
                        Tracer.Log(ActionName + " loaded: " + RawData, TagType.Network);
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        Fail(LoaderErrorCode.ServerError, (int)response.StatusCode + " " + response.ReasonPhrase);
                        return;
                    }
                }
            }
            catch (OperationCanceledException e) when (_cancel.IsCancellationRequested)
            {
                Fail(LoaderErrorCode.Canceled, e.Message);
                return;
            }
            catch (TaskCanceledException e) when (e.InnerException is TimeoutException)
            {
                Fail(LoaderErrorCode.Timeout, e.Message);
                return;
            }
            catch (Exception e)
            {
                Fail(LoaderErrorCode.Unknown, e.Message);
                return;
            }

            Raise(true);
        }

        private void Fail(LoaderErrorCode code, string message)
        {
            ErrorCode = code;
            ErrorMessage = message;
            Raise(false);
        }

        private void Raise(bool complete)
        {
            lock (_eventSync)
            {
                var handler = complete ? Complete : Error;
                try
                {
                    if (handler != null)
                    {
                        handler(this);
                    }
                }
                catch (Exception e)
                {
                    // Nobody waits on the loader's thread, so a handler's exception is only logged.
                    Tracer.LogException(e, TagType.Network);
                }
            }
        }
    }
}
