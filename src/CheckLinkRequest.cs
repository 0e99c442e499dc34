/*
 * Asks the server to check a link given by code, id and key, and parses the reply into an
 * AuthResult. A string key is sent as a plain variable and any other key as JSON. Result only
 * works after Start has created the loader.
 */
using System.Collections.Generic;
using Elravan.Network;
using Elravan.Server.Result;

namespace Elravan.Server
{
    public class CheckLinkRequest : HttpRequest
    {
        private JsonLoader<AuthResult> _loader;
        
        private readonly string _code;
        private readonly string _id;
        private readonly object _key;
        
        public CheckLinkRequest(string code, string id, object key)
            : base(UrlType.CheckLink, "Check link request")
        {
            _code = code;
            _id = id;
            _key = key;
        }
        
        /// <summary>
        /// Reads the loader built in CreateLoader, so it throws before Start has run or when Start
        /// returned early on an empty URL.
        /// </summary>
        public AuthResult Result
        {
            get { return _loader.Data; }
        }

        protected override RequestLoader CreateLoader()
        {
            _loader = new JsonLoader<AuthResult>(_debugInfo, PrintLoadedData);
            return _loader;
        }

        protected override List<IHttpField> GenerateRequestFields()
        {
            var fields = new List<IHttpField>
                                                       {
                                                           new HttpVariable("linkCode"     , _code),
                                                           new HttpVariable("linkId"       , _id)
                                                       };

            // A null key is not a string either, so it also takes the HttpJson branch.
            var key = _key as string;
            if (key != null)
            {
                fields.Add(new HttpVariable("linkKey", key));
            }
            else
            {
                fields.Add(new HttpJson("linkKey", _key));
            }

            // This is an exact, case-sensitive match; any other code leaves out serverAuthCode.
            if (_code == "GGS")
            {
                fields.Add(new HttpVariable("serverAuthCode", "true"));
            }
            
            return fields;
        }
    }
}
