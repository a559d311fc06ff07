/*
 * Prefixes that JiraExtension uses to turn a bare custom field number into a full field id.
 */
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("jira.test")]

namespace Codice.Client.IssueTracker.Jira
{
    public class JiraConstants
    {
        public const string CUSTOM_FIELD_PREFIX = "customfield_";
        public const string CUSTOM_FIELD_SHORT_PREFIX = "customfield";
    }
}
