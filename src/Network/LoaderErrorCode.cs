namespace Elravan.Network
{
    public enum LoaderErrorCode
    {
        Unknown,
        Timeout,

        /// <summary>
        /// The load was closed before it ended.
        /// </summary>
        Canceled,

        /// <summary>
        /// The server answered with a status that is not 2xx.
        /// </summary>
        ServerError,
    }
}
