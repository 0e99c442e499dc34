/*
 * Base for requests that authenticate with a user id and auth key. It posts those two fields and
 * passes the action's name as the second base constructor argument.
 */
using System.Collections.Generic;
using Elravan.Network;

namespace Elravan.Server
{
    public abstract class ProcessingRequest : HttpRequest
    {
        private readonly string _userId;
        private readonly string _authKey;

        protected ProcessingRequest(string userId, string authKey, UrlType url, ProcessingAction action)
            : base(url, action.ToString())
        {
            _userId = userId;
            _authKey = authKey;
        }

        protected override List<IHttpField> GenerateRequestFields()
        {
            List<IHttpField> requestFields = new List<IHttpField>();
            requestFields.Add(new HttpVariable("userId", _userId));
            requestFields.Add(new HttpVariable("authKey", _authKey));

            return requestFields;
        }
    }
}
