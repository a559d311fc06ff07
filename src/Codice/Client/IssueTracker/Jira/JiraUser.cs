/*
 * Plain user record that holds an email address and a name.
 */
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("jira.test")]

namespace Codice.Client.IssueTracker.Jira
{
    public class JiraUser
    {
        public string EmailAddress;
        public string Name;
    }
}
