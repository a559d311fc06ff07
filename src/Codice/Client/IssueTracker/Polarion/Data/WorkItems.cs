using System.Collections.Generic;
using Newtonsoft.Json;

namespace Codice.Client.IssueTracker.Polarion.Data
{
    /// <summary>
    /// A page of work items as the Polarion REST API returns them.
    /// </summary>
    class WorkItems
    {
        [JsonProperty("data")]
        public List<WorkItemData> Data { get; set; }
    }
}
