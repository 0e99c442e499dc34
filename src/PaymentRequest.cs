/*
 * Submits a payment receipt with the session id, plus any extra name-value pairs the caller
 * supplies. The reply is parsed into a RequestResult that Result reads once Start has created the
 * loader.
 */
using System.Collections.Generic;
using Elravan.Network;
using Elravan.Server.Result;

namespace Elravan.Server
{
    public class PaymentRequest : HttpRequest
    {
        private JsonLoader<RequestResult> _loader;

        private readonly string _sessionId;
        private readonly string _receipt;
        private readonly Dictionary<string, string> _additionalParams;

        public PaymentRequest(string sessionId, string receipt, Dictionary<string, string> additionalParams)
            : base(UrlType.Payment, "Payment request")
        {
            _additionalParams = additionalParams;
            _sessionId = sessionId;
            _receipt = receipt;
        }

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
            var fields = new List<IHttpField>
                             {
                                 new HttpVariable("sessionId"       , _sessionId),
                                 new HttpVariable("receipt"      , _receipt)
                             };

            // Null means no extra fields, and the two required fields are still sent.
            if (_additionalParams == null)
            {
                return fields;
            }

            // Extras are appended in the dictionary's order after the required fields. A key named
            // like a base or required field is sent as a second field with that name, not as a
            // replacement.
            foreach (var addParam in _additionalParams)
            {
                fields.Add(new HttpVariable(addParam.Key, addParam.Value));
            }

            return fields;
        }
    }
}
