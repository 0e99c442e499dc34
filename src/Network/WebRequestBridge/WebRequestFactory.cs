using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Elravan.Network.WebRequestBridge
{
    /// <summary>
    /// Makes the requests that HttpRequest sends: a POST form, or a GET of a URL.
    /// </summary>
    public class WebRequestFactory
    {
        public static readonly WebRequestFactory Instance = new WebRequestFactory();

        /// <summary>
        /// A POST of the fields as application/x-www-form-urlencoded, with the given headers. The
        /// helper is the one the request was made with; the form needs nothing from it.
        /// </summary>
        public WebRequestBase CreateWebRequest(string url, IHttpRequestHelper helper, IEnumerable<IHttpField> fields, UrlRequestHeader[] headers)
        {
            var form = new FormUrlEncodedContent(fields.Select(field => new KeyValuePair<string, string>(field.Name, field.Value)));
            return new WebRequestBase(url, HttpMethod.Post, form, headers);
        }

        /// <summary>
        /// A GET of the URL; the version, which names a cached download for the engine, changes
        /// nothing here.
        /// </summary>
        public WebRequestBase CreateWebRequest(string url, int version)
        {
            return CreateWebRequest(url);
        }

        public WebRequestBase CreateWebRequest(string url)
        {
            return new WebRequestBase(url, HttpMethod.Get, null, new UrlRequestHeader[0]);
        }
    }
}
