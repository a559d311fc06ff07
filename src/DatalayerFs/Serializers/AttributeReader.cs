using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads AttributeRow rows from an attributes data file. A deleted row keeps its place with an
    /// Id of -1.
    /// </summary>
    internal static class AttributeReader
    {
        internal static List<AttributeRow> Read(IFindCondition<AttributeRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<AttributeRow>.Read(condition, file, IsLive);
        }

        internal static List<AttributeRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static AttributeRow ReadFirst(IFindCondition<AttributeRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<AttributeRow>.ReadFirst(condition, file, IsLive, AttributeRow.Empty);
        }

        internal static bool IsLive(ref AttributeRow row)
        {
            return !AttributeRow.IsEmpty(ref row);
        }
    }
}
