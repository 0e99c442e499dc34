/*
 * Base reply model: JSON "error" maps to a ServerError code and "message" to text.
 */
using JsonFx.Json;

namespace Elravan.Server.Result
{
    public class RequestResult
    {
        [JsonName("error")]
        public ServerError Error { get; set; }

        [JsonName("message")]
        public string Message { get; set; }
    }
}
