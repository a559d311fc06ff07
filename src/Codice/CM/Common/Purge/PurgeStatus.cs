namespace Codice.CM.Common.Purge
{
    [CompatibilityGuid("a8e35c4f-6b37-45ea-8caa-04a83dd4cf7e")]
    public enum PurgeStatus : byte
    {
        /// <summary>
        /// Not flags: values run 0 to 9, with CalculationQueued as the zero default.
        /// </summary>
        CalculationQueued = 0,
        CalculatingRevisions = 1,
        ReadyToPurge = 2,
        PurgeQueued = 3,
        Purging = 4,
        PurgeCompleted = 5,
        PurgeFailed = 6,
        Deleting = 7,
        /// <summary>
        /// Names the purge code also uses: a new request waits in the calculation queue, and a
        /// request marked for deletion reads as deleted.
        /// </summary>
        DiscoverRevisionsQueued = CalculationQueued,
        Deleted = Deleting,
        OnRetry = 8,
        DiscoverRevisionsFailed = 9
    }
}
