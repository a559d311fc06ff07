/*
 * Fixes the byte layout of a version 3 review row: the version 2 row followed by a one-byte
 * MergeRequestStatus and a four-byte MergeDestinationBranchId. With Pack = 1 and one byte per
 * bool, the fields add up to ROW_LENGTH, 61 bytes. The constructor builds a row from separate
 * values in field order. A row with Id -1 counts as empty, and the Guid helpers read the 16-byte
 * field through a pinned pointer.
 */
using System;
using System.Runtime.InteropServices;

using DatalayerFs.Serializers;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// Review row of version 3 files: adds the merge request status and destination branch.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct ReviewRow_Version3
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
        internal byte MergeRequestStatus;
        internal int MergeDestinationBranchId;

        /// <summary>
        /// The 56 bytes of the version 2 layout plus 1 + 4 for the two merge fields give 61.
        /// </summary>
        internal const int ROW_LENGTH = 61;
        internal const int GUID_LENGTH = 16;

        internal ReviewRow_Version3(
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
            bool lockedDevelopers,
            byte mergeRequestStatus,
            int mergeDestinationBranchId)
        {
            // Zeroes the whole row so that every field is assigned before the fixed buffer is
            // reached through this. A struct constructor allows that only once the struct is fully
            // assigned.
            this = default(ReviewRow_Version3);
            Id = id;
            // Takes the first 16 bytes of guid; a null or shorter array makes Marshal.Copy throw.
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
            MergeRequestStatus = mergeRequestStatus;
            MergeDestinationBranchId = mergeDestinationBranchId;
        }

        internal static readonly ReviewRow_Version3 Empty = new ReviewRow_Version3 { Id = -1 };

        internal static bool IsEmpty(ref ReviewRow_Version3 row)
        {
            return row.Id == Empty.Id;
        }

        internal static Guid GetGuid(ref ReviewRow_Version3 row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetGuidArray(ref ReviewRow_Version3 row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
