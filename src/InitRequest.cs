/*
 * Sends the user id, auth key and logic build id to the init endpoint. It keeps the base raw
 * loader, so callers read the reply through ResponseBody or JsonBody rather than a typed result.
 * The enum value's name serves as its debug name.
 */
using System.Collections.Generic;
using Elravan.Network;
using Elravan.SharedLogic;

namespace Elravan.Server
{
    public class InitRequest : HttpRequest
    {
        private readonly string _userId;
        private readonly string _authKey;
        private readonly string _logicBuildId;
        
        public InitRequest(string userId, string authKey, string logicBuildId) : 
            base(UrlType.Init, ProcessingAction.Init.ToString())
        {
            _userId = userId;
            _authKey = authKey;
            _logicBuildId = logicBuildId;
        }

        protected override List<IHttpField> GenerateRequestFields()
        {
            var fields = new List<IHttpField>
                             {
                                 new HttpVariable("userId"       , _userId),
                                 new HttpVariable("authKey"      , _authKey),
                                 new HttpVariable("logicBuildId"      , _logicBuildId),
                             };
            return fields;
        }
    }
}
