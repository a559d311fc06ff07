using DatalayerFs.Serializers;

namespace DatalayerFs.OrganizationMoving.Serializers.Conditions
{
    /// <summary>
    /// Pending blobs, in file order, while the size of the downloads taken stays within the limit.
    /// Deletions take no download size. The first download is taken even when it alone is bigger.
    /// The condition keeps count, so it serves one scan.
    /// </summary>
    internal class FindPendingBlobToProcessUpToDownloadSizeCondition : IFindCondition<BlobInLocalStorageRow>
    {
        internal FindPendingBlobToProcessUpToDownloadSizeCondition(long maxDownloadSizeInBytes)
        {
            mMaxDownloadSizeInBytes = maxDownloadSizeInBytes;
        }

        bool IFindCondition<BlobInLocalStorageRow>.Matches(ref BlobInLocalStorageRow current)
        {
            if (current.Status != (byte)BlobInLocalStorage.LocalBlobStatus.Pending)
                return false;

            if (current.Action != (byte)BlobInLocalStorage.LocalBlobAction.Download)
                return true;

            if (mTakenSize > 0 && mTakenSize + current.Size > mMaxDownloadSizeInBytes)
                return false;

            mTakenSize += current.Size;
            return true;
        }

        readonly long mMaxDownloadSizeInBytes;
        long mTakenSize;
    }
}
