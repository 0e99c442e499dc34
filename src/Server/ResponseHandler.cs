/*
 * Chains handlers in a list where the innermost acts first and each outer handler acts once the
 * inner one reports done. With A.AddHandler(B) then A.AddHandler(C), A.Handle runs C, then B, then
 * A. ProcessAction must call ProcessDoneEvent for the next outer handler to run.
 */
using System;

namespace Server
{
    public abstract class ResponseHandler
    {
        public event Action<bool> HandleDone;

        protected ResponseHandler _innerHandler;
        protected Elravan.Server.HttpRequest _request;
        protected bool _keepProcessing = true;

        protected ResponseHandler()
        {
        }

        /// <summary>
        /// Recurses to the end, so the first handler added stays directly inside this one.
        /// </summary>
        public void AddHandler(ResponseHandler handler)
        {
            if (_innerHandler == null)
            {
                _innerHandler = handler;
            }
            else
            {
                _innerHandler.AddHandler(handler);
            }
        }

        protected void ProcessDoneEvent(bool keepGoing)
        {
            // Once any handler reports false, keepProcessing stays false for the rest of the
            // chain, until the next Handle call.
            _keepProcessing = keepGoing && _keepProcessing;

            if (HandleDone != null)
            {
                HandleDone(_keepProcessing);
            }

            // One-shot: subscribers are dropped after firing, and Handle resubscribes on each run.
            HandleDone = null;
        }

        public void Handle(Elravan.Server.HttpRequest request)
        {
            _request = request;
            _keepProcessing = true;

            if (_innerHandler != null)
            {
                _innerHandler.HandleDone += InnerHandlerOnHandleDone;
                _innerHandler.Handle(request);
            }
            else
            {
                ProcessAction(_request);
                _request = null;
            }
        }

        protected abstract void ProcessAction(Elravan.Server.HttpRequest requset);

        void InnerHandlerOnHandleDone(bool keepProcessing)
        {
            _innerHandler.HandleDone -= InnerHandlerOnHandleDone;

            _keepProcessing = keepProcessing && _keepProcessing;
            ProcessAction(_request);

            _request = null;
        }
    }
}
