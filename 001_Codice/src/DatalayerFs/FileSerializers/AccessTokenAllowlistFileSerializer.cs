namespace DatalayerFs
{
    /// <summary>
    /// The access token allowlist data file: version 1, rows of several sizes (no row-size check).
    /// </summary>
    internal static class AccessTokenAllowlistFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal const int kMaxRowSize = -1;
    }
}
