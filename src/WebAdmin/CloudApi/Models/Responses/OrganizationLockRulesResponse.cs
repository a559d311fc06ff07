/*
 * Describes an organization's lock rules: global rules plus rules for each repository, all kept as
 * raw strings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class OrganizationLockRulesResponse
    {
        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }

        /// <summary>
        /// The defaults of an empty string and an empty list mean a payload that omits these keys
        /// yields empty values, not null; an explicit JSON null still overwrites them.
        /// </summary>
        [JsonProperty("globalRules")]
        public string GlobalRules { get; set; } = string.Empty;

        [JsonProperty("repositories")]
        public List<Repository> Repositories { get; set; } = new List<Repository>();

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }

        public class Repository
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("rules")]
            public string Rules { get; set; }
        }

        public OrganizationLockRulesResponse()
        {
        }
    }
}
