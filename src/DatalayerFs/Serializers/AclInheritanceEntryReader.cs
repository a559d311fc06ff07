/*
 * Reads ACL inheritance rows with IsLive as the filter. ReadOffsets returns only the byte
 * positions of matching rows, for callers that edit rows in place.
 */
using System.Collections.Generic;
using System.Linq;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads AclInheritanceEntryRow rows. A deleted row keeps its place with an Id of -1.
    /// </summary>
    internal static class AclInheritanceEntryReader
    {
        internal static List<AclInheritanceEntryRow> Read(
            IFindCondition<AclInheritanceEntryRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<AclInheritanceEntryRow>.Read(condition, file, IsLive);
        }

        internal static List<long> ReadOffsets(
            IFindCondition<AclInheritanceEntryRow> condition, IMemoryMappedStorageFile file)
        {
            // ReadWithOffsets pairs each row with its offset, and only the offsets are kept.
            return RowFile<AclInheritanceEntryRow>.ReadWithOffsets(condition, file, IsLive)
                .Select(r => r.Offset).ToList();
        }

        internal static bool IsLive(ref AclInheritanceEntryRow row)
        {
            return !AclInheritanceEntryRow.IsEmpty(ref row);
        }
    }
}
