/*
 * Requests info for several players by sending their ids as a JSON array under "users". Result
 * parses the reply as a RequestResult. PlayerInfos parses the same raw body into a map from key to
 * T on first access and caches it.
 */
using System.Collections.Generic;
using JsonFx.Json;
using Elravan.Network;
using Elravan.Server.Result;

namespace Elravan.Server
{
    public class PlayerInfoRequest<T> : HttpRequest
    {
        private JsonLoader<RequestResult> _loader;

        private Dictionary<string, T> _infos;
        
        private readonly string[] _users;

        public PlayerInfoRequest(string[] userIds) : base(UrlType.ReadPlayerInfo, "Player info request")
        {
            _users = userIds;
        }

        public RequestResult Result
        {
            get { return _loader.Data; }
        }

        public Dictionary<string, T> PlayerInfos
        {
            get
            {
                // Does not look at Result.Error, so whatever body arrived is deserialized; a null
                // outcome is not cached and is parsed again on the next read.
                return _infos ??
                    (_infos = JsonReader.Deserialize<Dictionary<string, T>>(_loader.RawData));
            }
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
                                              new HttpJson("users", _users)
                             };

            return fields;
        }
    }
}
