namespace DatalayerFs
{
    /// <summary>
    /// The link data file: version 1, rows of several sizes (no row-size check).
    /// </summary>
    internal static class LinkFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal const int kMaxRowSize = -1;
    }
}
