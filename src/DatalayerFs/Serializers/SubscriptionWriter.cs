using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes SubscriptionRow rows. A user has one subscription per repository.
    /// </summary>
    internal static class SubscriptionWriter
    {
        internal static void Write(ref SubscriptionRow row, IMemoryMappedStorageFile file)
        {
            RowFile<SubscriptionRow>.Append(ref row, file);
        }

        /// <summary>
        /// Sets the type of the subscription of the same user; false when the user has none.
        /// </summary>
        internal static bool Update(ref SubscriptionRow row, IMemoryMappedStorageFile file)
        {
            SubscriptionRow updated = row;

            return RowFile<SubscriptionRow>.Update(
                new PredicateCondition<SubscriptionRow>((ref SubscriptionRow r) => r.UserId == updated.UserId),
                file,
                SubscriptionReader.IsLive,
                (ref SubscriptionRow r) => r.Type = updated.Type) > 0;
        }
    }
}
