using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes ObjectSubscriptionRow rows. A user has one subscription per object.
    /// </summary>
    internal static class ObjectSubscriptionWriter
    {
        internal static void Write(ref ObjectSubscriptionRow row, IMemoryMappedStorageFile file)
        {
            RowFile<ObjectSubscriptionRow>.Append(ref row, file);
        }

        /// <summary>
        /// Sets the reason of the subscription of the same user to the same object; false when
        /// there is none.
        /// </summary>
        internal static bool Update(ref ObjectSubscriptionRow row, IMemoryMappedStorageFile file)
        {
            ObjectSubscriptionRow updated = row;

            return RowFile<ObjectSubscriptionRow>.Update(
                new PredicateCondition<ObjectSubscriptionRow>((ref ObjectSubscriptionRow r) =>
                    r.UserId == updated.UserId && r.ObjectType == updated.ObjectType && r.ObjectId == updated.ObjectId),
                file,
                ObjectSubscriptionReader.IsLive,
                (ref ObjectSubscriptionRow r) => r.Reason = updated.Reason) > 0;
        }
    }
}
