/*
 * One From->To pair parsed from the Fields mapping setting; IsValid requires a non-null mapping
 * with both sides non-empty.
 */
using Newtonsoft.Json;

namespace Codice.Client.IssueTracker.Jira
{
    internal class JiraFieldMapping
    {
        public string From;
        public string To;

        internal static bool IsValid(JiraFieldMapping mapping)
        {
            return mapping != null && !string.IsNullOrEmpty(mapping.From) && !string.IsNullOrEmpty(mapping.To);
        }
    }
}
