namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// How tasks are found: one task per branch (named by prefix and task id), or by searching
    /// upwards from the branch.
    /// </summary>
    public enum ExtensionWorkingMode
    {
        TaskOnBranch,
        SearchUpwards
    }
}
