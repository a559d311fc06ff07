/*
 * Request body that wraps a single transition under the JSON name "transition".
 */
using Newtonsoft.Json;

namespace Codice.Client.IssueTracker.Jira
{
    public class JiraTransitionAction
    {
        [JsonProperty(PropertyName = "transition")]
        public JiraTransition Transition;
    }
}
