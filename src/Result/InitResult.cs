/*
 * Init reply holding only a string error, unlike RequestResult's ServerError enum.
 */
using JsonFx.Json;

namespace Elravan.Server.Result
{
    public class InitResult
    {
        [JsonName("error")]
        public string Error { get; set; }
    }
}
