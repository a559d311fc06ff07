/*
 * Fixed-size, one-byte-packed record of one link type: id, inline guid, owner, ACL id, timestamp
 * and the offset of its name. An Id of -1 marks an empty row, and the helpers pin the guid buffer
 * to read it out.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One link type (such as the merge link); its name is in the link names file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct LinkRow
    {
        internal const Int16 VERSION = 1;

        internal int Id;
        internal fixed byte Guid[16];
        internal int OwnerId;
        internal int AclId;
        internal long Timestamp;
        internal long NameOffset;

        /// <summary>
        /// 4+16+4+4+8+8 = 44 bytes with Pack = 1.
        /// </summary>
        internal const int StructSize = 44;
        internal const int GUID_LENGTH = 16;

        internal static readonly LinkRow Empty = new LinkRow { Id = -1 };

        internal static bool IsEmpty(ref LinkRow row)
        {
            return row.Id == Empty.Id;
        }

        internal static Guid GetGuid(ref LinkRow row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetGuidArray(ref LinkRow row)
        {
            // Copies the 16 raw inline bytes, while GetGuid converts them through ReadGuid.
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
