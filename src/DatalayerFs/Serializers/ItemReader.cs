using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads ItemRow rows from an items data file. A deleted row keeps its place with an Id of -1.
    /// </summary>
    internal static class ItemReader
    {
        internal static List<ItemRow> Read(IFindCondition<ItemRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<ItemRow>.Read(condition, file, IsLive);
        }

        internal static List<ItemRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static ItemRow ReadFirst(IFindCondition<ItemRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<ItemRow>.ReadFirst(condition, file, IsLive, ItemRow.Empty);
        }

        internal static bool IsLive(ref ItemRow row)
        {
            return !ItemRow.IsEmpty(ref row);
        }
    }
}
