/*
 * Serialized request body that holds one comment's text under the JSON name "body".
 */
using System.Runtime.CompilerServices;

using Newtonsoft.Json;

[assembly: InternalsVisibleTo("jira.test")]

namespace Codice.Client.IssueTracker.Jira
{
    public class JiraComment
    {
        [JsonProperty(PropertyName = "body")]
        public string Body;
    }
}
