using System.Runtime.CompilerServices;

using DatalayerFs.OrganizationMoving.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The pending blobs list data file: version 1, rows of BlobInLocalStorageRow.
    /// </summary>
    internal static class PendingBlobsListFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<BlobInLocalStorageRow>();
    }
}
