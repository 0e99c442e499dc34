/*
 * Task contract exposing the parsed server reply, its error result, and a Clear step.
 */
using System.Collections.Generic;
using Elravan.Common;
using Elravan.Server.Result;

namespace Elravan.Server
{
    public interface IProcessingTask : ITask<IProcessingTask>
    {
        Dictionary<string, object> Response { get; }

        RequestResult Result { get; }

        void Clear();
    }
}
