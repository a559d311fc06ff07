/*
 * JSON body listing the organization names whose usage is to be calculated; the list is null when
 * the key is absent.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class CalculateOrganizationsUsageRequest
    {
        [JsonProperty("organizationNames")]
        public string[] OrganizationNames { get; set; }
    }
}
