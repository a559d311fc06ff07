/*
 * Lists how a workbench merge conflict is resolved: fail, or keep one side.
 */
namespace Codice.CM.Common.Workspaces
{
    public enum WorkbenchMergeResolution
    {
        Fail = 0,
        KeepSource = 1,
        KeepDestination = 2
    }
}
