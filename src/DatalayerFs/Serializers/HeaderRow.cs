namespace DatalayerFs.Serializers
{
    /// <summary>
    /// The header of a memory-mapped data file (version and content length), which the rows follow.
    /// </summary>
    internal static class HeaderRow
    {
        internal const long HEADER_LENGTH = MemoryMappedStorageUtils.DATALAYER_FILE_HEADER_SIZE;
    }
}
