/*
 * Request to the field-options URL that sends one field id and parses the reply as a
 * RequestResult.
 */
using System.Collections.Generic;
using Elravan.Network;
using Elravan.Server.Result;

namespace Server
{
    public class ZenDeskFieldOptionsRequest : Elravan.Server.HttpRequest
    {
        private JsonLoader<RequestResult> _loader;

        private long _fieldId;

        public ZenDeskFieldOptionsRequest(long fieldId) : base(UrlType.ZENDESK_FIELD_OPTIONS, "Zendesk field options request")
        {
            _fieldId = fieldId;
        }

        protected override RequestLoader CreateLoader() {
            // The loader is kept in _loader and receives the base class's _debugInfo and
            // PrintLoadedData.
            _loader = new JsonLoader<RequestResult>(_debugInfo, PrintLoadedData);
            return _loader;
        }

        /// <summary>
        /// Unlike the other requests here, the id goes in an HttpJson field, not an HttpVariable.
        /// </summary>
        protected override List<IHttpField> GenerateRequestFields()
        {
            return new List<IHttpField>
            {
                new HttpJson("fieldId", _fieldId),
            };
        }
    }
}
