/*
 * Fixes the byte layout of a version 1 review comment row so that file records can be read in
 * place. Pack = 1 leaves no padding, so the field widths add up to SIZE_OF, 52 bytes. A row whose
 * Id is -1 counts as empty, and the Guid helpers read the 16-byte field through a pinned pointer.
 */
using System;
using System.Runtime.InteropServices;

using DatalayerFs.Serializers;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// Review comment row of version 1 files.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct ReviewCommentRow_Version1
    {
        internal const Int16 VERSION = 1;

        internal int Id;
        internal fixed byte Guid[16];
        internal int OwnerId;
        internal long Timestamp;
        internal long LocationSpecOffset;
        internal int ReviewId;
        internal int RevisionId;
        internal int AclId;

        internal const int SIZE_OF = 52;
        internal const int GUID_LENGTH = 16;

        /// <summary>
        /// Only Id is set here and every other field stays zero. IsEmpty compares Id alone, so any
        /// row with Id -1 counts as empty whatever else it holds.
        /// </summary>
        internal static readonly ReviewCommentRow_Version1 Empty = new ReviewCommentRow_Version1 { Id = -1 };

        internal static bool IsEmpty(ref ReviewCommentRow_Version1 row)
        {
            return row.Id == Empty.Id;
        }

        internal static Guid GetGuid(ref ReviewCommentRow_Version1 row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetGuidArray(ref ReviewCommentRow_Version1 row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
