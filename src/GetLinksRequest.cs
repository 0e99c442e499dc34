/*
 * Fetches a user's links using the user id and auth key. The reply is parsed once as a
 * RequestResult for Result. Links parses the same raw body again, on demand, into a
 * string-to-string map. Both read the loader created during Start.
 */
using System.Collections.Generic;
using JsonFx.Json;
using Elravan.Network;
using Elravan.Server.Result;

namespace Elravan.Server
{
    public class GetLinksRequest : HttpRequest
    {
        private JsonLoader<RequestResult> _loader;

        private readonly string _userId;
        private readonly string _authKey;
        private Dictionary<string, string> _links;

        public GetLinksRequest(string userId, string authKey)
            : base(UrlType.GetLinks, "Get links request")
        {
            _userId = userId;
            _authKey = authKey;
        }

        public RequestResult Result
        {
            get { return _loader.Data; }
        }

        public Dictionary<string, string> Links
        {
            // Deserializes the raw body on first access and caches it, so later reads return the
            // same dictionary; a null result is not cached and is parsed again on the next read.
            get { return _links ?? (_links = JsonReader.Deserialize<Dictionary<string, string>>(_loader.RawData)); }
        }

        protected override RequestLoader CreateLoader()
        {
            _loader = new JsonLoader<RequestResult>(_debugInfo, PrintLoadedData);
            return _loader;
        }

        protected override List<IHttpField> GenerateRequestFields()
        {
            var fields = new List<IHttpField>()
                             {
                                 new HttpVariable("userId", _userId),
                                 new HttpVariable("authKey", _authKey),
                             };
            return fields;
        }
    }
}
