namespace DatalayerFs
{
    /// <summary>
    /// The workspace uvcs blob mapping data file: version 1, rows of several sizes (no row-size check).
    /// </summary>
    internal static class WorkspaceUvcsBlobMappingFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal const int kMaxRowSize = -1;
    }
}
