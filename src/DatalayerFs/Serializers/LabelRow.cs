/*
 * Packed layout of a label row: 4 + 16 + 4 + 4 + 8 + 8 + 4 = 48 bytes. The name is not stored in
 * the row; NameOffset points to it in the names file. A row with an Id of -1, as in Empty, is
 * deleted, so a real label must never have that id.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One label (marker) applied to a changeset; its name is in the label names file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct LabelRow
    {
        internal const Int16 VERSION = 1;

        internal int Id;
        internal fixed byte Guid[16];
        internal int OwnerId;
        internal int AclId;
        internal long Timestamp;
        internal long NameOffset;
        internal int ChangesetId;

        internal const int StructSize = 48;
        internal const int GUID_LENGTH = 16;

        internal static readonly LabelRow Empty = new LabelRow { Id = -1 };

        internal static bool IsEmpty(ref LabelRow row)
        {
            return row.Id == Empty.Id;
        }

        internal static Guid GetGuid(ref LabelRow row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        /// <summary>
        /// Returns the 16 stored bytes as they are, without decoding them through ReadGuid.
        /// </summary>
        internal static byte[] GetGuidArray(ref LabelRow row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
