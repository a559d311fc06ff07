/*
 * Returns an organization's merge rules as an array of the server's MergeRule objects, plus an
 * error.
 */
using Codice.CM.Server.MergeRules;
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class OrganizationMergeRulesResponse
    {
        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }

        /// <summary>
        /// Null when the key is absent; an empty JSON array gives a zero-length array.
        /// </summary>
        [JsonProperty("mergeRules")]
        public MergeRule[] MergeRules { get; set; }

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }

        public OrganizationMergeRulesResponse()
        {
        }
    }
}
