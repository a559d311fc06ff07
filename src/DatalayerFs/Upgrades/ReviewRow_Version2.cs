/*
 * Fixes the byte layout of a version 2 review row. AssigneeId and AclId are gone, and two flags,
 * LockedReviewers and LockedDevelopers, follow TargetType. With Pack = 1 and one byte per bool,
 * the fields add up to ROW_LENGTH, 56 bytes. The constructor builds a row from separate values. A
 * row with Id -1 counts as empty, and the Guid helpers read the 16-byte field through a pinned
 * pointer.
 */
using System;
using System.Runtime.InteropServices;

using DatalayerFs.Serializers;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// Review row of version 2 files: the assignee moved to the review users file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct ReviewRow_Version2
    {
        internal int Id;
        internal fixed byte Guid[16];
        internal int OwnerId;
        internal long Timestamp;
        internal long ModifiedTimestamp;
        internal long TitleOffset;
        internal int TargetId;
        internal byte Status;
        internal byte TargetType;
        internal bool LockedReviewers;
        internal bool LockedDevelopers;

        /// <summary>
        /// Sum of the field widths: 4+16+4+8+8+8+4+1+1+1+1 = 56, counting each bool as one byte.
        /// </summary>
        internal const int ROW_LENGTH = 56;
        internal const int GUID_LENGTH = 16;

        internal ReviewRow_Version2(
            int id,
            byte[] guid,
            int ownerId,
            long timestamp,
            long modifiedTimestamp,
            long titleOffset,
            int targetId,
            byte status,
            byte targetType,
            bool lockedReviewers,
            bool lockedDevelopers)
        {
            // Zeroes the whole row so that every field is assigned before the fixed buffer is
            // reached through this. A struct constructor allows that only once the struct is fully
            // assigned.
            this = default(ReviewRow_Version2);
            Id = id;
            fixed (byte* guidPointer = Guid)
                Marshal.Copy(guid, 0, (IntPtr)guidPointer, GUID_LENGTH);
            OwnerId = ownerId;
            Timestamp = timestamp;
            ModifiedTimestamp = modifiedTimestamp;
            TitleOffset = titleOffset;
            TargetId = targetId;
            Status = status;
            TargetType = targetType;
            LockedReviewers = lockedReviewers;
            LockedDevelopers = lockedDevelopers;
        }

        /// <summary>
        /// Every field but Id stays zero; IsEmpty looks at Id alone.
        /// </summary>
        internal static readonly ReviewRow_Version2 Empty = new ReviewRow_Version2 { Id = -1 };

        internal static bool IsEmpty(ref ReviewRow_Version2 row)
        {
            return row.Id == Empty.Id;
        }

        internal static Guid GetGuid(ref ReviewRow_Version2 row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetGuidArray(ref ReviewRow_Version2 row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
