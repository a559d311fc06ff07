using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads LinkRow rows from a links data file. A deleted row keeps its place with an Id of -1.
    /// </summary>
    internal static class LinkReader
    {
        internal static List<LinkRow> Read(IFindCondition<LinkRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<LinkRow>.Read(condition, file, IsLive);
        }

        internal static List<LinkRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static LinkRow ReadFirst(IFindCondition<LinkRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<LinkRow>.ReadFirst(condition, file, IsLive, LinkRow.Empty);
        }

        internal static bool IsLive(ref LinkRow row)
        {
            return !LinkRow.IsEmpty(ref row);
        }
    }
}
