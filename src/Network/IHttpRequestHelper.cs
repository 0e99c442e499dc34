namespace Elravan.Network
{
    /// <summary>
    /// What the game hands to HttpRequest.SetHelper: the server's addresses, the base fields of
    /// every request, the server time and the retry rules.
    /// </summary>
    public interface IHttpRequestHelper
    {
        string Platform { get; }

        string Version { get; }

        string Lang { get; }

        int MaxRetries { get; }

        string GetUrl(UrlType type);

        /// <summary>
        /// Seconds to wait before the retry that follows the given failed attempt, counted from 0.
        /// </summary>
        float GetRetryDelay(int attempt);

        bool TryGetServerTime(out long time);
    }
}
