/*
 * Sends a map of user id lists as JSON under "links" and reads back info maps keyed by user.
 * Result parses the body as a RequestResult. PlayerInfos parses the same raw body again into
 * nested string dictionaries unless the result reports an error.
 */
using System.Collections.Generic;

using JsonFx.Json;

using Elravan.Network;
using Elravan.Server.Result;

namespace Elravan.Server
{
    public class LinkUsersRequest : HttpRequest
    {
        private JsonLoader<RequestResult> _loader;

        private Dictionary<string, Dictionary<string, string>> _infos;
        
        private readonly Dictionary<string, List<string>> _users;

        public LinkUsersRequest(Dictionary<string, List<string>> userIds) : base(UrlType.LinkUsers, "Link Users Request")
        {
            _users = userIds;
        }

        public RequestResult Result
        {
            get { return _loader.Data; }
        }

        public Dictionary<string, Dictionary<string, string>> PlayerInfos
        {
            get
            {
                // On a server error an empty map is cached, so later reads stay empty even if
                // called again. On success the deserialized map is cached. Both paths need Start
                // to have created the loader.
                return _infos ??
                    (_infos = Result.Error != ServerError.None ? new Dictionary<string, Dictionary<string, string>>() : JsonReader.Deserialize<Dictionary<string, Dictionary<string, string>>>(_loader.RawData));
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
                                              new HttpJson("links", _users)
                                          };

            return fields;
        }
    }
}
