namespace DatalayerFs
{
    /// <summary>
    /// The review progress detail data file: version 1, rows of several sizes (no row-size check).
    /// </summary>
    internal static class ReviewProgressDetailFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal const int kMaxRowSize = -1;
    }
}
