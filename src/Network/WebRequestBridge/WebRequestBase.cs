/*
 * Holds one prepared HTTP request: its URL, method, optional body and extra headers. CreateMessage
 * builds a new HttpRequestMessage on each call from the stored values. Dispose releases only the
 * body.
 */
using System;
using System.Net.Http;

namespace Elravan.Network.WebRequestBridge
{
    /// <summary>
    /// One request ready to be sent by a RequestLoader: its address, method, body and headers.
    /// </summary>
    public class WebRequestBase : IDisposable
    {
        private readonly HttpMethod _method;
        private readonly HttpContent _content;
        private readonly UrlRequestHeader[] _headers;

        internal WebRequestBase(string url, HttpMethod method, HttpContent content, UrlRequestHeader[] headers)
        {
            Url = url;
            _method = method;
            _content = content;
            _headers = headers;
        }

        public string Url { get; private set; }

        internal HttpRequestMessage CreateMessage()
        {
            // The stored content object itself is placed on each message that is built.
            var message = new HttpRequestMessage(_method, Url) { Content = _content };
            foreach (var header in _headers)
            {
                // For a name that belongs on the content rather than the request, such as
                // Content-Type, TryAddWithoutValidation returns false and the header is left out.
                // It does no format check on other headers.
                message.Headers.TryAddWithoutValidation(header.Name, header.Value);
            }
            return message;
        }

        public void Dispose()
        {
            // GET requests from WebRequestFactory have no content, so there is nothing to release.
            if (_content != null)
            {
                _content.Dispose();
            }
        }
    }
}
