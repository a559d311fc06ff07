/*
 * JSON body giving a name and a set of lock rules passed together as one string.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class UpdateLockRulesRequest
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("rules")]
        public string Rules { get; set; }
    }
}
