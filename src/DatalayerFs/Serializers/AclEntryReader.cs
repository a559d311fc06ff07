/*
 * Reads ACL entry rows through RowFile, which passes only rows that IsLive accepts to the
 * condition, and returns either the matching rows or just their offsets.
 */
using System.Collections.Generic;
using System.Linq;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads AclEntryRow rows. A deleted row keeps its place with an Id of -1.
    /// </summary>
    internal static class AclEntryReader
    {
        internal static List<AclEntryRow> Read(IFindCondition<AclEntryRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<AclEntryRow>.Read(condition, file, IsLive);
        }

        internal static List<long> ReadOffsets(IFindCondition<AclEntryRow> condition, IMemoryMappedStorageFile file)
        {
            // Keeps only the offset of each matching live row and drops the row itself.
            return RowFile<AclEntryRow>.ReadWithOffsets(condition, file, IsLive).Select(r => r.Offset).ToList();
        }

        internal static bool IsLive(ref AclEntryRow row)
        {
            // Serves both reads above as the liveness filter.
            return !AclEntryRow.IsEmpty(ref row);
        }
    }
}
