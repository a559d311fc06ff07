/*
 * Holds the result of a per-project usage calculation: a map from string keys to each
 * organization's usage breakdown, or an error.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class CalculateOrganizationUsagePerProjectResponse
    {
        [JsonProperty("organizationsUsage")]
        public Dictionary<string, OrganizationUsagePerProject> OrganizationsUsagePerProject { get; set; }

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }
    }
}
