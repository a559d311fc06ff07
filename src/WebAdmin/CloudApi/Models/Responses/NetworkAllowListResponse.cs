/*
 * Returns an organization's network allow list as one string, with an error slot.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class NetworkAllowListResponse
    {
        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }

        /// <summary>
        /// Kept as a single raw string; no parsing or format check happens here.
        /// </summary>
        [JsonProperty("allowList")]
        public string AllowList { get; set; }

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }
    }
}
