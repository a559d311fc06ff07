/*
 * JSON body asking for per-repository usage of several organizations at once, by integer ids. It
 * can optionally include organizations that are non-billed or non-active.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class OrganizationUsagePerRepositoryBatchRequest
    {
        [JsonProperty("organizationIds")]
        public List<int> OrganizationIds { get; set; }

        /// <summary>
        /// A plain bool, so an omitted flag reads as false; the same holds for includeNonActive.
        /// </summary>
        [JsonProperty("includeNonBilled")]
        public bool IncludeNonBilled { get; set; }

        [JsonProperty("includeNonActive")]
        public bool IncludeNonActive { get; set; }
    }
}
