using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads PurgeFileTypeRow rows. A deleted row keeps its place with a BeforeTimeStamp of -1.
    /// </summary>
    internal static class PurgeFileTypeReader
    {
        internal static List<PurgeFileTypeRow> ReadAll(IFindCondition<PurgeFileTypeRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<PurgeFileTypeRow>.Read(condition, file, IsLive);
        }

        internal static bool IsLive(ref PurgeFileTypeRow row)
        {
            return row.BeforeTimeStamp != -1;
        }
    }
}
