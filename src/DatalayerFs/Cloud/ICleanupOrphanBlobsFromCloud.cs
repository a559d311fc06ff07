using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.Cloud
{
    /// <summary>
    /// Deletes the cloud blobs of a repository whose revision no longer exists. Returns the bytes
    /// freed (or that would be freed, on a dry run).
    /// </summary>
    internal interface ICleanupOrphanBlobsFromCloud
    {
        ulong ForRepository(
            uint orgId,
            RepId repId,
            HashSet<int> existingRevisions,
            bool dryRun,
            ICleanupOrphanProgress cleanupProgress);
    }
}
