/*
 * Defines the packed 61-byte layout of one review in the reviews data file, read and written in
 * place through memory-mapped pointers. Pack = 1 removes padding, so the field order and sizes are
 * the stored format, and changing any field changes every stored row. A row whose Id is -1 counts
 * as empty. The GUID is reached only through a pinned pointer to its fixed buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One code review of the reviews file. The same layout as ReviewRow_Version3.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct ReviewRow
    {
        internal const Int16 VERSION = 3;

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
        /// The field sizes summed with no padding: 4 + 16 + 4 + 8 + 8 + 8 + 4 + five one-byte
        /// fields + 4 = 61. It has to equal sizeof(ReviewRow), which RowFile uses as its step
        /// between rows.
        /// </summary>
        internal const int StructSize = 61;
        internal const int GUID_LENGTH = 16;

        internal ReviewRow(
            int id,
            Guid guid,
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
            // Zeroing the whole struct first gives every field a definite value before the buffer
            // is pinned, including the fixed Guid buffer, which cannot be assigned directly.
            this = default(ReviewRow);
            Id = id;
            fixed (byte* guidPointer = Guid)
                WriteGuid.ToRowField(guid, guidPointer);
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

        internal static readonly ReviewRow Empty = new ReviewRow { Id = -1 };

        internal static bool IsEmpty(ref ReviewRow row)
        {
            return row.Id == Empty.Id;
        }

        internal static Guid GetGuid(ref ReviewRow row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        /// <summary>
        /// Copies the 16 stored bytes as they lie in the row, without converting them through
        /// ReadGuid.
        /// </summary>
        internal static byte[] GetGuidArray(ref ReviewRow row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
