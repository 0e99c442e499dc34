/*
 * Auth reply adding userId and authKey JSON fields to the shared error fields.
 */
using JsonFx.Json;

namespace Elravan.Server.Result
{
    public class AuthResult : RequestResult
    {
        [JsonName("userId")]
        public string UserId { get; set; }

        [JsonName("authKey")]
        public string AuthKey { get; set; }
    }
}
