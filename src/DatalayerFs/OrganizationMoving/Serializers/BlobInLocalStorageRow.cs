using System.Runtime.InteropServices;

namespace DatalayerFs.OrganizationMoving.Serializers
{
    /// <summary>
    /// One row of the pending blobs list of an organization move: a segment of a revision to
    /// download or delete, and how far its processing got. A deleted row has an ObjectId of -1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BlobInLocalStorageRow
    {
        internal int ObjectId;
        internal ulong Segment;
        internal int Size;
        internal byte Action;
        internal byte Status;

        internal const int StructSize = 18;
    }
}
