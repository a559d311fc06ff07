namespace DatalayerFs
{
    /// <summary>
    /// The blob references data file: version 1, rows of several sizes (no row-size check).
    /// </summary>
    internal static class BlobReferencesFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal const int kMaxRowSize = -1;
    }
}
