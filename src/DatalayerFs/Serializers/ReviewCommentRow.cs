/*
 * A fixed 69-byte review comment record used by the RowFile readers and writers. Its guid is kept
 * as 16 inline bytes, written through WriteGuid and read back through ReadGuid or copied raw by
 * GetGuidArray.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One review comment of the review comments file. The same layout as ReviewCommentRow_Version3.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct ReviewCommentRow
    {
        internal const Int16 VERSION = 3;

        internal int Id;
        internal fixed byte Guid[16];
        internal int OwnerId;
        internal long Timestamp;
        internal long ModifiedTimestamp;
        internal long LocationSpecOffset;
        internal int ReviewId;
        internal int RevisionId;
        internal int ChangesetId;
        internal int ParentCommentId;
        internal byte Type;
        /// <summary>
        /// -1 when the comment is not applied; ReviewCommentWriter.ResetAppliedInChangesetId sets
        /// it back to -1.
        /// </summary>
        internal int AppliedInChangesetId;

        /// <summary>
        /// 4 + 16 + 4 + 8 × 3 + 4 × 4 + 1 + 4 = 69 bytes under Pack = 1.
        /// </summary>
        internal const int StructSize = 69;
        internal const int SIZE_OF = 69;
        internal const int GUID_LENGTH = 16;

        internal ReviewCommentRow(
            int id,
            Guid guid,
            int ownerId,
            long timestamp,
            long modifiedTimestamp,
            long locationSpecOffset,
            int reviewId,
            int revisionId,
            int changesetId,
            int parentCommentId,
            byte type,
            int appliedInChangesetId)
        {
            // The fixed guid buffer can't be assigned like the other fields, so zeroing the whole
            // struct first gives every field a value before the buffer's address is taken.
            this = default(ReviewCommentRow);
            Id = id;
            fixed (byte* guidPointer = Guid)
                WriteGuid.ToRowField(guid, guidPointer);
            OwnerId = ownerId;
            Timestamp = timestamp;
            ModifiedTimestamp = modifiedTimestamp;
            LocationSpecOffset = locationSpecOffset;
            ReviewId = reviewId;
            RevisionId = revisionId;
            ChangesetId = changesetId;
            ParentCommentId = parentCommentId;
            Type = type;
            AppliedInChangesetId = appliedInChangesetId;
        }

        /// <summary>
        /// Only the Id of -1 marks a row empty; the other fields stay zero.
        /// </summary>
        internal static readonly ReviewCommentRow Empty = new ReviewCommentRow { Id = -1 };

        internal static bool IsEmpty(ref ReviewCommentRow row)
        {
            return row.Id == Empty.Id;
        }

        internal static Guid GetGuid(ref ReviewCommentRow row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal bool IsEmpty()
        {
            // The instance forms forward to the static methods, which take the struct by
            // reference.
            return IsEmpty(ref this);
        }

        internal Guid GetGuid()
        {
            return GetGuid(ref this);
        }

        internal static byte[] GetGuidArray(ref ReviewCommentRow row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
