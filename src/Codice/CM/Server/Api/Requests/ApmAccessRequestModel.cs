/*
 * JSON request body with a single string, serialized under the key apmApiKey.
 */
using Newtonsoft.Json;

namespace Codice.CM.Server.Api.Requests
{
    public class ApmAccessRequestModel
    {
        [JsonProperty("apmApiKey")]
        public string ApmApiKey { get; set; }
    }
}
