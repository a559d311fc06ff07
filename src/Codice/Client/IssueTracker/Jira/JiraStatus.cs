/*
 * JSON shapes for an issue status and its category, mapped by explicit lowercase property names.
 * TestConnection treats a non-empty array of statuses from the server as a working connection.
 */
using System.Runtime.CompilerServices;

using Newtonsoft.Json;

[assembly: InternalsVisibleTo("jira.test")]

namespace Codice.Client.IssueTracker.Jira
{
    public class JiraStatusCategory
    {
        [JsonProperty(PropertyName = "id")]
        public int Id;

        [JsonProperty(PropertyName = "key")]
        public string Key;

        [JsonProperty(PropertyName = "name")]
        public string Name;
    }

    public class JiraStatus
    {
        [JsonProperty(PropertyName = "description")]
        public string Description;

        [JsonProperty(PropertyName = "name")]
        public string Name;

        [JsonProperty(PropertyName = "id")]
        public int Id;

        [JsonProperty(PropertyName = "statusCategory")]
        public JiraStatusCategory StatusCategory;
    }
}
