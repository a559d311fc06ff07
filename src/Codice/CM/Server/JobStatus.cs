namespace Codice.CM.Server
{
    /// <summary>
    /// A job is queued when enqueued, and completed or failed when its executor ends.
    /// </summary>
    public enum JobStatus : byte
    {
        Queued = 0,
        Completed = 1,
        Failed = 2
    }
}
