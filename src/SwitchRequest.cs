/*
 * Switch request that sends the session id plus a target id, labelled as either a map or an NPC.
 */
using System.Collections.Generic;
using Elravan.Network;

namespace Elravan.Server
{
    public class SwitchRequest : HttpRequest
    {
        private readonly string _sessionId;
        private readonly string _mapId;
        private readonly bool _isNpc;

        public SwitchRequest(string sessionId, string mapId, bool isNpc) : base(UrlType.SWITCH, ProcessingAction.Switch.ToString())
        {
            _sessionId = sessionId;
            _mapId = mapId;
            _isNpc = isNpc;
        }

        /// <summary>
        /// The target id goes under npcId when isNpc is true, else under mapId. For example, ("s",
        /// "m1", true) sends sessionId=s and npcId=m1.
        /// </summary>
        protected override List<IHttpField> GenerateRequestFields()
        {
            return new List<IHttpField>
            {
                new HttpVariable("sessionId", _sessionId),
                new HttpVariable(_isNpc ? "npcId" : "mapId", _mapId),
            };
        }
    }
}
