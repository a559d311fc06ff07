using DatalayerFs.Utils.Helpers;

namespace DatalayerFs
{
    /// <summary>
    /// Sizes shared by the row-based data files: rows start after the file header, and a file id
    /// is a Guid.
    /// </summary>
    internal static class StorageUtils
    {
        internal const long DATA_ROW_OFFSET = MemoryMappedStorageUtils.DATALAYER_FILE_HEADER_SIZE;

        internal const int FILE_ID_SIZE = GuidSerializer.GUID_SIZE;
    }
}
