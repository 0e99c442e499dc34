/*
 * Asks the server to create a link for a user, sending the user's id and auth key with the link
 * code, id and key, and parses the reply into a RequestResult. Fields are built the same way as in
 * the link check. A string key goes as a plain variable and anything else as JSON, and one exact
 * link code adds serverAuthCode.
 */
using System.Collections.Generic;
using Elravan.Network;
using Elravan.Server.Result;

namespace Elravan.Server
{
    public class CreateLinkRequest : HttpRequest
    {
        private JsonLoader<RequestResult> _loader;

        private readonly string _userId;
        private readonly string _authKey;
        private readonly string _code;
        private readonly string _id;
        private readonly object _key;

        public CreateLinkRequest(string userId, string authKey, string linkCode, string linkId, object linkKey)
            : base(UrlType.CreateLink, "Create link request")
        {
            _userId = userId;
            _authKey = authKey;
            _code = linkCode;
            _id = linkId;
            _key = linkKey;
        }

        /// <summary>
        /// Valid only after Start has run CreateLoader; before that the loader is null and this
        /// throws.
        /// </summary>
        public RequestResult Result
        {
            get { return _loader.Data; }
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
                                           new HttpVariable("userId"       , _userId),
                                           new HttpVariable("authKey"      , _authKey),
                                           new HttpVariable("linkCode"     , _code),
                                           new HttpVariable("linkId"       , _id)
                                       };

            // Non-string keys, null included, are serialized as JSON under the same linkKey name.
            var key = _key as string;
            if (key != null)
            {
                fields.Add(new HttpVariable("linkKey", key));
            }
            else
            {
                fields.Add(new HttpJson("linkKey", _key));
            }

            // The comparison is case-sensitive, and only this exact code adds the extra flag.
            if (_code == "GGS")
            {
                fields.Add(new HttpVariable("serverAuthCode", "true"));
            }

            return fields;
        }
    }
}
