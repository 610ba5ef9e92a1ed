/*
 * Maps the code and message fields of a REST response's "error" object onto ErrorCode and
 * ErrorMessage.
 */
using Newtonsoft.Json;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    [JsonObject]
    public class RestErrorMessage
    {
        [JsonProperty("code")]
        public string ErrorCode { get; set; }

        [JsonProperty("message")]
        public string ErrorMessage { get; set; }
    }
}
