/*
 * Json.NET maps the "data" array of assignee ids; Name is ignored by serialization, so it stays
 * null unless set in code.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Codice.Client.IssueTracker.Polarion.Data
{
    class Assignee
    {
        [JsonProperty("data")]
        public List<AssigneeData> Data { get; set; }
    }

    class AssigneeData
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonIgnore]
        public string Name { get; set; }
    }
}
