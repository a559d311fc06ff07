/*
 * Reads subscription rows from a memory-mapped file through RowFile, skipping rows whose UserId is
 * -1.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads ObjectSubscriptionRow rows. A user has one subscription per object.
    /// </summary>
    internal static class ObjectSubscriptionReader
    {
        internal static List<ObjectSubscriptionRow> Read(IFindCondition<ObjectSubscriptionRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<ObjectSubscriptionRow>.Read(condition, file, IsLive);
        }

        internal static List<ObjectSubscriptionRow> ReadAll(IMemoryMappedStorageFile file)
        {
            // A null condition returns every live row.
            return Read(null, file);
        }

        internal static ObjectSubscriptionRow ReadFirst(IFindCondition<ObjectSubscriptionRow> condition, IMemoryMappedStorageFile file)
        {
            // ObjectSubscriptionRow.Empty is passed as the fallback row, so callers can test the
            // result with IsEmpty.
            return RowFile<ObjectSubscriptionRow>.ReadFirst(condition, file, IsLive, ObjectSubscriptionRow.Empty);
        }

        internal static bool IsLive(ref ObjectSubscriptionRow row)
        {
            return !ObjectSubscriptionRow.IsEmpty(ref row);
        }
    }
}
