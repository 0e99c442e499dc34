/*
 * Registration request that posts a key and a signature, plus a tester flag only when it is set,
 * and exposes the JSON response parsed as AuthResult.
 */
using System.Collections.Generic;
using Elravan.Network;
using Elravan.Server.Result;

namespace Elravan.Server
{
    public class RegisterRequest : HttpRequest
    {
        private readonly string _key;
        private readonly string _sig;
        private readonly bool _isTester;

        private JsonLoader<AuthResult> _loader;

        public RegisterRequest(string key, string sig, bool isTester = false) : base(UrlType.Register, "Register request")
        {
            _key = key;
            _sig = sig;
            _isTester = isTester;
        }

        /// <summary>
        /// Reads the loader created in CreateLoader, so it only has data after the request has
        /// built its loader and loaded.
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
            List<IHttpField> requestFields = new List<IHttpField>();
            requestFields.Add(new HttpVariable("key", _key));
            requestFields.Add(new HttpVariable("sig", _sig));
            if (_isTester)
            {
                // bool.ToString sends "True"; a false flag is left out rather than sent.
                requestFields.Add(new HttpVariable("tester", _isTester.ToString()));
            }
            return requestFields;
        }
    }
}
