using Codice.CM.Server;
using Codice.CM.Server.Jobs;

using WebAdmin.WorkbenchApi.Controllers.Jobs.Workbench;

namespace WebAdmin.WorkbenchApi.Controllers
{
    /// <summary>
    /// Registers the executors of the jobs the workbench API queues. Publish and update of one
    /// workbench run one after another, keyed by its repository (WorkbenchJobKey). Creation is
    /// queued under JobOperationType.Night by WorkbenchesController.
    /// </summary>
    internal static class RegisterWorkbenchJobs
    {
        internal static void Register(ExecuteJob executeJob)
        {
            executeJob.Register(
                JobOperationType.PublishWorkbench,
                PublishWorkbench.Execute,
                WorkbenchJobKey.TryGet);

            executeJob.Register(
                JobOperationType.UpdateWorkbench,
                UpdateWorkbench.Execute,
                WorkbenchJobKey.TryGet);

            executeJob.Register(
                JobOperationType.Night,
                CreateWorkbench.Execute);
        }
    }
}
