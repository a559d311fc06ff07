/*
 * One work item of a Polarion REST response as Newtonsoft.Json fills it: its type, id, attributes
 * and assignee relationship.
 */
using Newtonsoft.Json;

namespace Codice.Client.IssueTracker.Polarion.Data
{
    class WorkItemData
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("attributes")]
        public WorkItemAttributes Attributes { get; set; }

        [JsonProperty("relationships")]
        public WorkItemRelationships Relationships { get; set; }
    }
}
