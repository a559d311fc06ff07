/*
 * Reads the "issues" array of a response, keeping only each issue's key; the list is exposed as
 * ReleaseTasks.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JiraPlug.Api.Serialization
{
    public class JiraIssuesResponse
    {
        [JsonProperty(PropertyName = "issues")]
        public List<Issue> ReleaseTasks { get; set; }
    }

    public class Issue
    {
        [JsonProperty(PropertyName = "key")]
        public string Key { get; set; }
    }
}
