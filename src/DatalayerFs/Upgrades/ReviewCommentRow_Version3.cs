/*
 * Fixes the byte layout of a version 3 review comment row: the version 2 row with an eight-byte
 * ModifiedTimestamp placed after Timestamp. Pack = 1 leaves no padding, so the fields add up to
 * SIZE_OF, 69 bytes. The constructor fills a row from separate values in field order. A row with
 * Id -1 counts as empty, and the Guid helpers read the 16-byte field through a pinned pointer.
 */
using System;
using System.Runtime.InteropServices;

using DatalayerFs.Serializers;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// Review comment row of version 3 files: adds the modification timestamp.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct ReviewCommentRow_Version3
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
        internal int AppliedInChangesetId;

        /// <summary>
        /// Sum of the field widths: 4+16+4+8+8+8+4+4+4+4+1+4 = 69, eight more than the version 2
        /// row.
        /// </summary>
        internal const int SIZE_OF = 69;
        internal const int GUID_LENGTH = 16;

        internal ReviewCommentRow_Version3(
            int id,
            byte[] guid,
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
            // Zeroes the whole row so that every field is assigned before the fixed buffer is
            // reached through this. A struct constructor allows that only once the struct is fully
            // assigned.
            this = default(ReviewCommentRow_Version3);
            Id = id;
            // Takes the first 16 bytes of guid; a null or shorter array makes Marshal.Copy throw.
            fixed (byte* guidPointer = Guid)
                Marshal.Copy(guid, 0, (IntPtr)guidPointer, GUID_LENGTH);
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

        internal static readonly ReviewCommentRow_Version3 Empty = new ReviewCommentRow_Version3 { Id = -1 };

        internal static bool IsEmpty(ref ReviewCommentRow_Version3 row)
        {
            return row.Id == Empty.Id;
        }

        internal static Guid GetGuid(ref ReviewCommentRow_Version3 row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetGuidArray(ref ReviewCommentRow_Version3 row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
