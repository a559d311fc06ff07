namespace DatalayerFs
{
    /// <summary>
    /// The pending blobs list data file: version 1, rows of several sizes (no row-size check).
    /// </summary>
    internal static class PendingBlobsListFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal const int kMaxRowSize = -1;
    }
}
