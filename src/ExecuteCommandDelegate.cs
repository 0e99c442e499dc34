/*
 * Callback-style signature for running a named command with typed arguments.
 */
namespace Elravan.Server
{
    public delegate void ExecuteCommandDelegate<T>(string name, T args, System.Action<object> callback);
}
