/*
 * Reads ACL rows with IsLive as the filter; ReadFirst returns AclRow.Empty when nothing matches.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads AclRow rows (each ACL and the object that created it).
    /// </summary>
    internal static class AclReader
    {
        internal static List<AclRow> Read(IFindCondition<AclRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<AclRow>.Read(condition, file, IsLive);
        }

        internal static AclRow ReadFirst(IFindCondition<AclRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<AclRow>.ReadFirst(condition, file, IsLive, AclRow.Empty);
        }

        /// <summary>
        /// AclWriter.UpdateCreator uses this filter too, so a deleted ACL is never given a creator.
        /// </summary>
        internal static bool IsLive(ref AclRow row)
        {
            return !AclRow.IsEmpty(ref row);
        }
    }
}
