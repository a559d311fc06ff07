/*
 * Relationships of a Polarion work item; only the assignee is mapped.
 */
using Newtonsoft.Json;

namespace Codice.Client.IssueTracker.Polarion.Data
{
    class WorkItemRelationships
    {
        [JsonProperty("assignee")]
        public Assignee Assignee { get; set; }
    }
}
