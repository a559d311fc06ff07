/*
 * Reads label rows from a labels file and returns only rows whose Id is not -1. A null condition
 * reads every live row.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads LabelRow rows from a labels data file. A deleted row keeps its place with an Id of -1.
    /// </summary>
    internal static class LabelReader
    {
        internal static List<LabelRow> Read(IFindCondition<LabelRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<LabelRow>.Read(condition, file, IsLive);
        }

        internal static List<LabelRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static LabelRow ReadFirst(IFindCondition<LabelRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<LabelRow>.ReadFirst(condition, file, IsLive, LabelRow.Empty);
        }

        internal static bool Any(IFindCondition<LabelRow> condition, IMemoryMappedStorageFile file)
        {
            // ReadFirst returns LabelRow.Empty when nothing matches, so a non-empty result means
            // at least one live row matched.
            LabelRow row = ReadFirst(condition, file);
            return !LabelRow.IsEmpty(ref row);
        }

        internal static bool IsLive(ref LabelRow row)
        {
            return !LabelRow.IsEmpty(ref row);
        }
    }
}
