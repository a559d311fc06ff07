/*
 * Fixes the byte layout of a version 1 review row, which still holds a single AssigneeId. Pack = 1
 * leaves no padding, so the fields add up to ROW_LENGTH, 62 bytes. A row whose Id is -1 counts as
 * empty, and the Guid helpers read the 16-byte field through a pinned pointer.
 */
using System;
using System.Runtime.InteropServices;

using DatalayerFs.Serializers;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// Review row of version 1 files, with its single assignee.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct ReviewRow_Version1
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
        internal int AssigneeId;
        internal int AclId;

        internal const int ROW_LENGTH = 62;
        internal const int GUID_LENGTH = 16;

        internal static readonly ReviewRow_Version1 Empty = new ReviewRow_Version1 { Id = -1 };

        internal static bool IsEmpty(ref ReviewRow_Version1 row)
        {
            return row.Id == Empty.Id;
        }

        internal static Guid GetGuid(ref ReviewRow_Version1 row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        /// <summary>
        /// Returns a new array holding the 16 stored bytes exactly as they lie in the row, with no
        /// conversion.
        /// </summary>
        internal static byte[] GetGuidArray(ref ReviewRow_Version1 row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
