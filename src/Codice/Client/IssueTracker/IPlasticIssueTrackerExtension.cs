using System.Collections.Generic;

namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// An issue tracker as the client host sees it: built by its factory from a configuration,
    /// it links tasks to branches and changesets.
    /// </summary>
    public interface IPlasticIssueTrackerExtension
    {
        string GetExtensionName();

        void Connect();

        void Disconnect();

        bool TestConnection(IssueTrackerConfiguration configuration);

        void LogCheckinResult(PlasticChangeset changeset, List<PlasticTask> tasks);

        void UpdateLinkedTasksToChangeset(PlasticChangeset changeset, List<string> tasks);

        PlasticTask GetTaskForBranch(string fullBranchName);

        Dictionary<string, PlasticTask> GetTasksForBranches(List<string> fullBranchNames);

        void OpenTaskExternally(string taskId);

        List<PlasticTask> LoadTasks(List<string> taskIds);

        List<PlasticTask> GetPendingTasks();

        List<PlasticTask> GetPendingTasks(string assignee);

        void MarkTaskAsOpen(string taskId, string assignee);
    }
}
