/*
 * Status request to the STATUS URL that sends the user id as a variable when one is given.
 */
using System.Collections.Generic;
using Elravan.Network;

namespace Elravan.Server
{
    public class StatusRequest : HttpRequest
    {
        private readonly string _userId;

        public StatusRequest(string userId) : base(UrlType.STATUS, "status")
        {
            _userId = userId;
        }

        protected override List<IHttpField> GenerateRequestFields()
        {
            // A null or empty id sends whatever fields the base HttpRequest builds, rather than an
            // empty userId.
            if (!string.IsNullOrEmpty(_userId)) {
                return new List<IHttpField> { new HttpVariable("userId", _userId) };
            }

            return base.GenerateRequestFields();
        }
    }
}
