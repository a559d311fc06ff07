/*
 * Declares JSON contracts for the cloud API, serialized with Newtonsoft.Json under the lowercase
 * names in their JsonProperty attributes. The types cover a trigger description, a list of active
 * organization ids, and a batch result that pairs successful entities with the failures reported
 * for other items.
 */
using System.Collections.Generic;
using Codice.Utils;
using Codice.CM.Common.Serialization;
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class ManyTriggerRequest
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("types")]
        public string[] Types { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("filter")]
        public string Filter { get; set; }

        [JsonProperty("repositoryType")]
        public string RepositoryType { get; set; }
    }

    public class ActiveOrganizationIdsResponse
    {
        [JsonProperty("organizationIds")]
        public List<uint> OrganizationIds { get; set; }
    }

    public class BatchResponse
    {
        [JsonProperty("entities")]
        public List<object> Entities = new List<object>();

        [JsonProperty("failures")]
        public List<ErrorResponse> Failures = new List<ErrorResponse>();
    }
}
