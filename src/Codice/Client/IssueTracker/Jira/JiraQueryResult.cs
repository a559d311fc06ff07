/*
 * Deserialized page of an issue search: the issues plus the paging values start, page size and
 * total.
 */
using System.Runtime.CompilerServices;

using Newtonsoft.Json;

[assembly: InternalsVisibleTo("jira.test")]

namespace Codice.Client.IssueTracker.Jira
{
    public class JiraQueryResult
    {
        public JiraIssue[] Issues;
        public string Expand;
        public int StartAt;
        public int MaxResults;
        public int Total;
    }
}
