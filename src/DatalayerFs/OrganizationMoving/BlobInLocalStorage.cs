/*
 * Holds one read-only record of a blob in local storage. The object id, segment and size identify
 * the blob, and the action and status say whether it is downloaded or deleted and how far that
 * work has gone.
 */
namespace DatalayerFs.OrganizationMoving
{
    public sealed class BlobInLocalStorage
    {
        public readonly int ObjectId;
        public readonly ulong Segment;
        public readonly int Size;

        public readonly LocalBlobAction Action;
        public readonly LocalBlobStatus Status;

        public BlobInLocalStorage(
            int objectId,
            ulong segment,
            int size,
            LocalBlobAction action,
            LocalBlobStatus status)
        {
            ObjectId = objectId;
            Segment = segment;
            Size = size;
            Action = action;
            Status = status;
        }

        public enum LocalBlobAction : byte
        {
            Download = 0,
            Delete = 1
        }

        /// <summary>
        /// Both enums use byte as the underlying type and give every member an explicit value, so
        /// the numbers stay the same if members are reordered.
        /// </summary>
        public enum LocalBlobStatus : byte
        {
            Pending = 0,
            Processing = 1,
            Processed = 2,
            Errored = 3
        }
    }
}
