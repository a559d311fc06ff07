namespace DatalayerFs.Cloud
{
    /// <summary>
    /// Counts the cloud blobs checked while orphan blobs are cleaned up.
    /// </summary>
    public interface ICleanupOrphanProgress
    {
        void IncrementConfirmedBlobs();

        void IncrementOrphanBlobs();
    }
}
