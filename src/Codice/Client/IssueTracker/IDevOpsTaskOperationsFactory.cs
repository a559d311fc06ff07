/*
 * Builds the task operations a DevOps mergebot uses from its configuration parameters.
 */
using System.Collections.Generic;

namespace Codice.Client.IssueTracker
{
    public interface IDevOpsTaskOperationsFactory
    {
        IDevOpsTaskOperations GetDevOpsTaskOperations(
            List<IssueTrackerConfigurationParameter> parameters);
    }
}
