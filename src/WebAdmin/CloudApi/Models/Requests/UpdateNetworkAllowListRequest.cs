/*
 * JSON body carrying a network allow list as a single string.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class UpdateNetworkAllowListRequest
    {
        [JsonProperty("allowList")]
        public string AllowList { get; set; }
    }
}
