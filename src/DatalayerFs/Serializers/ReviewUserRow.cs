/*
 * Defines the packed 10-byte layout (4 + 4 + 1 + 1) of one reviewer entry, read and written in
 * place in the mapped file. A ReviewId of -1 marks the row as deleted; the writer's Delete leaves
 * the other fields as they were.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One user (reviewer) of a code review, with its review status.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct ReviewUserRow
    {
        internal const Int16 VERSION = 1;

        internal int ReviewId;
        internal int UserId;
        internal byte Type;
        internal byte Status;

        internal const int StructSize = 10;

        internal ReviewUserRow(
            int reviewId,
            int userId,
            byte type,
            byte status)
        {
            this = default(ReviewUserRow);
            ReviewId = reviewId;
            UserId = userId;
            Type = type;
            Status = status;
        }

        internal static readonly ReviewUserRow Empty = new ReviewUserRow { ReviewId = -1 };

        internal static bool IsEmpty(ref ReviewUserRow row)
        {
            return row.ReviewId == Empty.ReviewId;
        }

        /// <summary>
        /// Stored in the Type byte. Reviewer is 0, which is also what a zeroed row holds.
        /// </summary>
        internal enum UserType : byte
        {
            Reviewer = 0
        }
    }
}
