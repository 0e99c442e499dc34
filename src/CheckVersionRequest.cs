/*
 * Sends the user id to the version endpoint and parses the JSON reply into a RequestResult. Result
 * reads that value from the loader once Start has created it.
 */
using System.Collections.Generic;
using Elravan.Network;
using Elravan.Server.Result;

namespace Elravan.Server
{
    public class CheckVersionRequest : HttpRequest
    {
        private JsonLoader<RequestResult> _loader;
        private readonly string _userId;

        public CheckVersionRequest(string userId)
            : base(UrlType.Version, "Check version request")
        {
            _userId = userId;
        }

        public RequestResult Result
        {
            get { return _loader.Data; }
        }

        /// <summary>
        /// Replaces the base raw loader so the body is parsed as a RequestResult; the stored
        /// reference is what Result reads.
        /// </summary>
        protected override RequestLoader CreateLoader()
        {
            _loader = new JsonLoader<RequestResult>(_debugInfo, PrintLoadedData);
            return _loader;
        }

        protected override List<IHttpField> GenerateRequestFields()
        {
            var fields = new List<IHttpField>
                             {
                                 new HttpVariable("id", _userId)
                             };
            return fields;
        }
    }
}
