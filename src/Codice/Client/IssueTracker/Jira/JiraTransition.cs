/*
 * JSON shapes for a workflow transition with its target status, and for the list of transitions
 * the server returns.
 */
using Newtonsoft.Json;

namespace Codice.Client.IssueTracker.Jira
{
    public class JiraTransition
    {
        [JsonProperty(PropertyName = "id")]
        public int Id;

        [JsonProperty(PropertyName = "name")]
        public string Name;

        [JsonProperty(PropertyName = "to")]
        public JiraStatus To;
    }

    public class JiraTransitionsResult
    {
        public string Expand;
        public JiraTransition[] Transitions;
    }
}
