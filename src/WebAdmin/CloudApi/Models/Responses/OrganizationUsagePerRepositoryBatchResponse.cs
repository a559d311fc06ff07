/*
 * Groups several per-repository usage responses in one payload; each entry keeps its own Error
 * next to the batch-level one, and the class is internal to the assembly.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WebAdmin.CloudApi.Models.Responses
{
    internal class OrganizationUsagePerRepositoryBatchResponse
    {
        [JsonProperty("usages")]
        public List<OrganizationUsagePerRepositoryResponse> UsageResponses { get; set; }

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }
    }
}
