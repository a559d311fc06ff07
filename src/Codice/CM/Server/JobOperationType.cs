namespace Codice.CM.Server
{
    /// <summary>
    /// The operation a queued job runs. Stored as a short in the job rows, so the values must not
    /// change.
    /// </summary>
    public enum JobOperationType : short
    {
        PublishWorkbench = 1,
        UpdateWorkbench = 2,
        Night = 3
    }
}
