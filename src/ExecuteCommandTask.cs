/*
 * Wraps a named command and its typed arguments as a processing task. Start hands the name,
 * arguments and callback to the execute delegate and runs it synchronously, logging anything it
 * throws. It then raises Complete in every case, so a failed command still reports completion and
 * Error is never raised here.
 */
using System;
using System.Collections.Generic;
using Elravan.Common;
using Elravan.Log;
using Elravan.Server.Result;

namespace Elravan.Server
{
    public class ExecuteCommandTask<T>: IProcessingTask
    {
        private readonly string _name;
        private readonly T _args;
        private readonly Action<object> _callback;
        private readonly ExecuteCommandDelegate<T> _execute;

        public ExecuteCommandTask(string name, T args, Action<object> callback, ExecuteCommandDelegate<T> execute)
        {
            _name = name;
            _args = args;
            _callback = callback;
            _execute = execute;
        }

        #region IProcessingTask

        public Action<IProcessingTask> Complete { get; set; }
        public Action<IProcessingTask> Error { get; set; }
        /// <summary>
        /// Priority is fixed at 0 and there is no response or result, so callers must take any
        /// output from the callback.
        /// </summary>
        public int Priority { get { return 0; } }
        public Dictionary<string, object> Response { get { return null; } }
        public RequestResult Result { get { return null; } }

        public void Start()
        {
            try
            {
                // Complete does not wait for the callback; it fires as soon as this call returns
                // or throws.
                _execute(_name, _args, _callback);
            }
            catch (Exception ex)
            {
                Tracer.LogException(ex, TagType.Logic);
            }

            if (Complete != null)
            {
                Complete(this);
            }
        }

        public void Stop()
        {
        }

        public void Clear()
        {
        }

        #endregion
    }
}
