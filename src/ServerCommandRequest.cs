/*
 * Sends one named server command along with the session id and a hand-built JSON command object.
 */
using System.Collections.Generic;
using Elravan.Network;
using JsonFx.Json;

namespace Elravan.Server
{
    public class ServerCommandRequest : HttpRequest
    {
        protected readonly string _sessionId;
        protected readonly string _command;
        
        public ServerCommandRequest(string sessionId, int commandId, long commandTime, string name, string @params) : base(Elravan.Network.UrlType.ServerCommand, "server command: " + name)
        {
            _sessionId = sessionId;
            // For id 5, time 1000, name buy and params {"x":1}, this yields
            // {"id":5,"time":1000,"name":"buy","params":{"x":1}}. The name is serialized and so
            // quoted, but params goes in verbatim and must already be JSON.
            _command = string.Format("{{\"id\":{0},\"time\":{1},\"name\":{2},\"params\":{3}}}", commandId, commandTime,
                JsonWriter.Serialize(name), @params);

            EnableAddingTime();
        }

        protected override List<IHttpField> GenerateRequestFields()
        {
            List<IHttpField> requestFields = new List<IHttpField>();
            requestFields.Add(new HttpVariable("sessionId", _sessionId));
            requestFields.Add(new HttpVariable("command", _command));
            return requestFields;
        }
    }
}
