/*
 * Sends a batch of items to the batch endpoint as one POST. The constructor serializes every item
 * at once into a JSON array string. GenerateRequestFields later adds that string, the session id
 * and an optional unsent flag after the base fields. Because it enables time stamping, the request
 * also carries createTime when the global flag allows it and the helper reports server time.
 */
using System.Collections.Generic;
using System.Text;
using Elravan.Network;
using Elravan.SharedLogic;

namespace Elravan.Server
{
    public class BatchRequest : HttpRequest
    {
         
        protected readonly string _sessionId;
        protected readonly string _batch;
        protected readonly bool _unsent;

        public BatchRequest(string sessionId, IEnumerable<BatchItem> batch, bool includeDescription, bool unsent)
            : base(UrlType.Batch, ProcessingAction.Batch.ToString())
        {
            _sessionId = sessionId;
            _batch = SerializeBatch(batch, includeDescription);
            _unsent = unsent;

            EnableAddingTime();
        }

        /// <summary>
        /// Joins each item's own JSON with commas inside brackets, so two items give "[a,b]" and
        /// none give "[]"; the batch must not be null or the foreach throws.
        /// </summary>
        private string SerializeBatch(IEnumerable<BatchItem> batch, bool includeDescription)
        {
            var builder = new StringBuilder();

			bool firstItem = true;
			
			builder.Append('[');
	            foreach (var batchItem in batch)
	            {
					// The flag puts a comma before every item except the first, so there is no
					// leading or trailing comma.
					if (firstItem)
					{
						firstItem = false;
					}
					else
					{
						builder.Append(",");	
					}
	                builder.Append(batchItem.ToJson(includeDescription));
	            }
			builder.Append(']');

            return builder.ToString();
        }

        protected override List<IHttpField> GenerateRequestFields()
        {
            var fields = new List<IHttpField>();
            
            // SerializeBatch returns at least "[]", so this field is sent even for an empty batch.
            if (!string.IsNullOrEmpty(_batch))
            {
                fields.Add(new HttpVariable("batch", _batch));
            }

            if (!string.IsNullOrEmpty(_sessionId))
            {
                fields.Add(new HttpVariable("sessionId", _sessionId));
            }

            if (_unsent)
            {
                // Only sent when true, and bool.ToString turns it into "True".
                fields.Add(new HttpVariable("unsent", _unsent.ToString()));
            }

            return fields;
        }
    }
}
