/*
 * Fetches a user's private info with the user id and auth key and deserializes the raw reply into
 * the caller's type T on demand. The loader still parses the body as a RequestResult, but this
 * class exposes only the typed info.
 */
using System.Collections.Generic;
using JsonFx.Json;
using Elravan.Network;
using Elravan.Server.Result;

namespace Elravan.Server
{
    /// <summary>
    /// The class constraint is what lets the null-coalescing cache below work on T.
    /// </summary>
    public class PrivateInfoRequest<T> : HttpRequest where T : class
    {
        private JsonLoader<RequestResult> _loader;
        
        private readonly string _userId;
        private readonly string _authKey;
        private T _info;

        public PrivateInfoRequest(string userId, string authKey) : base(UrlType.ReadPrivateInfo, "Private info request")
        {
            _userId = userId;
            _authKey = authKey;
        }

        public T PrivateInfo
        {
            // Parsed on first access and cached; reading it before Start has created the loader
            // throws.
            get { return _info ?? (_info = JsonReader.Deserialize<T>(_loader.RawData)); }
        }

        protected override RequestLoader CreateLoader()
        {
            _loader = new JsonLoader<RequestResult>(_debugInfo, PrintLoadedData);
            return _loader;
        }

        protected override List<IHttpField> GenerateRequestFields()
        {
            var fields = new List<IHttpField>
                             {
                                 new HttpVariable("userId", _userId),
                                 new HttpVariable("authKey", _authKey),
                             };
            return fields;
        }
    }
}
