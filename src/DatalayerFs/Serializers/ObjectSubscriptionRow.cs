/*
 * Fixed-size, one-byte-packed subscription record, in which a UserId of -1 marks an empty row.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A user subscribed to one object of a repository, and why.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct ObjectSubscriptionRow
    {
        internal const Int16 VERSION = 1;

        internal int UserId;
        internal byte ObjectType;
        internal int ObjectId;
        internal byte Reason;

        /// <summary>
        /// 4-byte UserId, 1-byte ObjectType, 4-byte ObjectId and 1-byte Reason make 10 bytes,
        /// because Pack = 1 leaves the ints unaligned.
        /// </summary>
        internal const int StructSize = 10;

        internal ObjectSubscriptionRow(
            int userId,
            byte objectType,
            int objectId,
            byte reason)
        {
            // Zeroes the whole struct before the fields are set.
            this = default(ObjectSubscriptionRow);
            UserId = userId;
            ObjectType = objectType;
            ObjectId = objectId;
            Reason = reason;
        }

        internal static readonly ObjectSubscriptionRow Empty = new ObjectSubscriptionRow { UserId = -1 };

        internal static bool IsEmpty(ref ObjectSubscriptionRow row)
        {
            // Only UserId is compared; the other fields of the row do not matter.
            return row.UserId == Empty.UserId;
        }
    }
}
