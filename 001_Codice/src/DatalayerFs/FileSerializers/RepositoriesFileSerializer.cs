namespace DatalayerFs
{
    /// <summary>
    /// The repositories data file: version 3, rows of several sizes (no row-size check).
    /// </summary>
    internal static class RepositoriesFileSerializer
    {
        internal const short kFileSerializerType = 3;
        internal const int kMaxRowSize = -1;
    }
}
