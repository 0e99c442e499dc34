/*
 * Contract for building extra string key-value parameters from arbitrary arguments.
 */
using System.Collections.Generic;

namespace Elravan.Server
{
    public interface IAdditionalParamsProvider
    {
        Dictionary<string, string> GetParams(params object[] args);
    }
}
