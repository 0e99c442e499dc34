/*
 * Turns an action into a processing task whose completion is signalled by the action itself. Start
 * passes the action a continuation, and Complete fires only when that continuation is called. An
 * action that never calls it leaves the task unfinished, and calling it twice raises Complete
 * twice.
 */
using System;
using System.Collections.Generic;
using Elravan.Common;
using Elravan.Network;
using Elravan.Server.Result;

namespace Elravan.Server
{
    public class GenericProcessingTask : IProcessingTask
    {
        private readonly Action<Action> _action;

        public GenericProcessingTask(Action<Action> action)
        {
            _action = action;
        }

        #region IProcessingTask

        public Action<IProcessingTask> Complete { get; set; }
        public Action<IProcessingTask> Error { get; set; }
        public int Priority { get { return 0; } }
        public Dictionary<string, object> Response { get { return null; } }
        public RequestResult Result { get { return null; } }

        public void Start()
        {
            // The continuation reads Complete when it is invoked, not when Start runs, so a
            // handler assigned in between is still used.
            _action(() =>
                        {
                            if (Complete != null)
                            {
                                Complete(this);
                            }
                        });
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
