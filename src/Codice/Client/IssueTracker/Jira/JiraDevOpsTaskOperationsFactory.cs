/*
 * Hands the issue-tracker parameters to JiraTaskOperations.Build and returns the Jira task
 * operations object it creates.
 */
using System.Collections.Generic;

namespace Codice.Client.IssueTracker.Jira
{
    public class JiraDevOpsTaskOperationsFactory : IDevOpsTaskOperationsFactory
    {
        public IDevOpsTaskOperations GetDevOpsTaskOperations(
            List<IssueTrackerConfigurationParameter> parameters)
        {
            return JiraTaskOperations.Build(parameters);
        }
    }
}
