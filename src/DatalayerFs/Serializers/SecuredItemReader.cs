/*
 * Reads SecuredItemRow rows from a memory-mapped file through RowFile, passing IsLive so that rows
 * whose Id is -1 are skipped. ReadAll is Read with no condition.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads SecuredItemRow rows. A deleted row keeps its place with an Id of -1.
    /// </summary>
    internal static class SecuredItemReader
    {
        internal static List<SecuredItemRow> Read(IFindCondition<SecuredItemRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<SecuredItemRow>.Read(condition, file, IsLive);
        }

        internal static List<SecuredItemRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static SecuredItemRow ReadFirst(IFindCondition<SecuredItemRow> condition, IMemoryMappedStorageFile file)
        {
            // RowFile is given the Empty row for the case where no live row matches. IsEmpty
            // recognises that row by its Id of -1.
            return RowFile<SecuredItemRow>.ReadFirst(condition, file, IsLive, SecuredItemRow.Empty);
        }

        internal static bool IsLive(ref SecuredItemRow row)
        {
            return !SecuredItemRow.IsEmpty(ref row);
        }
    }
}
