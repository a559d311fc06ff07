/*
 * Reads SubscriptionRow rows from a memory-mapped file through RowFile, passing IsLive so that
 * rows whose UserId is -1 are skipped. ReadAll is Read without a condition.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads SubscriptionRow rows. A user has one subscription per repository.
    /// </summary>
    internal static class SubscriptionReader
    {
        internal static List<SubscriptionRow> Read(IFindCondition<SubscriptionRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<SubscriptionRow>.Read(condition, file, IsLive);
        }

        internal static List<SubscriptionRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static SubscriptionRow ReadFirst(IFindCondition<SubscriptionRow> condition, IMemoryMappedStorageFile file)
        {
            // Empty, with a UserId of -1, is what RowFile is given for the case where no live row
            // matches. SubscriptionRow.IsEmpty detects that row.
            return RowFile<SubscriptionRow>.ReadFirst(condition, file, IsLive, SubscriptionRow.Empty);
        }

        internal static bool IsLive(ref SubscriptionRow row)
        {
            return !SubscriptionRow.IsEmpty(ref row);
        }
    }
}
