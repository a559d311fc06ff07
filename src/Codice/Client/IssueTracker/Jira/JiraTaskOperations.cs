/*
 * Implements the DevOps task operations on top of JiraRestClient: reading an issue's status,
 * moving it to a named status, listing task ids by status, and checking connectivity. Instances
 * come only from Build, which merges the given parameters with the Jira defaults, and each
 * instance keeps one REST client for its lifetime.
 */
using System.Collections.Generic;

namespace Codice.Client.IssueTracker.Jira
{
    public class JiraTaskOperations : IDevOpsTaskOperations
    {
        /// <summary>
        /// Returns null when the issue cannot be fetched.
        /// </summary>
        string IDevOpsTaskOperations.GetStatus(string taskId)
        {
            string issueKey = JiraConfiguration.GetIssueKey(taskId, mConfiguration);
            JiraIssue issue = mRestClient.GetJiraIssue(issueKey);

            if (issue == null)
                return null;

            return issue.Status;
        }

        bool IDevOpsTaskOperations.UpdateStatus(string taskId, string status)
        {
            string issueKey = JiraConfiguration.GetIssueKey(taskId, mConfiguration);
            return mRestClient.PerformStatusTransition(issueKey, status);
        }

        /// <summary>
        /// Returned keys carry the project prefix, which is cut off by length. With a 4-character
        /// prefix, 'ABC-12' becomes '12'.
        /// </summary>
        List<string> IDevOpsTaskOperations.FindTaskIdsByStatus(string status)
        {
            JiraIssue[] issues = mRestClient.GetTasksByStatus(status);
            string projectPrefix = JiraConfiguration.GetProjectPrefix(mConfiguration);

            List<string> tasksIdList = new List<string>(issues.Length);
            foreach (JiraIssue issue in issues)
            {
                // for some reason returns a key like PRO_ID, and BSON expects just the ID
                tasksIdList.Add(issue.Key.Substring(projectPrefix.Length));
            }

            return tasksIdList;
        }

        /// <summary>
        /// Uses a new client rather than mRestClient, so an auth failure recorded by earlier calls
        /// does not decide the result. Success means the status list was read and parsed.
        /// </summary>
        bool IDevOpsTaskOperations.CheckConnection()
        {
            var restClient = new JiraRestClient(mConfiguration);
            return restClient.GetStatuses() != null;
        }

        internal static JiraTaskOperations Build(List<IssueTrackerConfigurationParameter> parameters)
        {
            // Pairs display names with alternate parameter names and passes them to Combine
            // alongside the default Jira parameters.
            var fallbackMappings = new Dictionary<string, string>
            {
                { "User name", "user" },
                { "Password", "password" },
                { "Host", "host" },
                { "Project Key", "projectkey" },
            };

            IssueTrackerConfiguration configuration = TaskOperationsParameters.Combine(
                parameters, JiraExtensionFactory.GetDefaultParameters(), fallbackMappings);

            return new JiraTaskOperations(configuration);
        }

        JiraTaskOperations(IssueTrackerConfiguration configuration)
        {
            mConfiguration = configuration;
            mRestClient = new JiraRestClient(configuration);
        }

        readonly IssueTrackerConfiguration mConfiguration;
        readonly JiraRestClient mRestClient;
    }
}
