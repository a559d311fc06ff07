using System.Collections.Generic;

namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// What a DevOps mergebot asks of an issue tracker: read and move the status of a task, and
    /// find tasks by status.
    /// </summary>
    public interface IDevOpsTaskOperations
    {
        string GetStatus(string taskId);

        bool UpdateStatus(string taskId, string status);

        List<string> FindTaskIdsByStatus(string status);

        bool CheckConnection();
    }
}
