/*
 * Matches rows whose status byte equals Errored, whatever their action, object or segment.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.OrganizationMoving.Serializers.Conditions
{
    /// <summary>
    /// Blobs whose processing failed.
    /// </summary>
    internal class FindErroredBlobCondition : IFindCondition<BlobInLocalStorageRow>
    {
        bool IFindCondition<BlobInLocalStorageRow>.Matches(ref BlobInLocalStorageRow current)
        {
            return current.Status == (byte)BlobInLocalStorage.LocalBlobStatus.Errored;
        }
    }
}
