namespace DatalayerFs
{
    /// <summary>
    /// The layout shared by every memory-mapped data file: a 2-byte version and an 8-byte content
    /// length come before the first row.
    /// </summary>
    internal static class MemoryMappedStorageUtils
    {
        internal const long DATALAYER_FILE_HEADER_SIZE = sizeof(short) + sizeof(long);
    }
}
