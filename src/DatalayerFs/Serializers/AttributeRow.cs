/*
 * Fixed 44-byte row for one attribute definition, laid out with Pack 1. The name is in another
 * file, found through NameOffset.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One attribute definition; its name is in the attribute names file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct AttributeRow
    {
        internal const Int16 VERSION = 1;

        /// <summary>
        /// As in AclObjectRow, Id comes first and OwnerId and AclId sit at bytes 20 and 24, after
        /// the 16-byte Guid.
        /// </summary>
        internal int Id;
        internal fixed byte Guid[16];
        internal int OwnerId;
        internal int AclId;
        internal long Timestamp;
        internal long NameOffset;

        /// <summary>
        /// 44 = 4 + 16 + 4 + 4 + 8 + 8 bytes.
        /// </summary>
        internal const int StructSize = 44;
        internal const int GUID_LENGTH = 16;

        internal static readonly AttributeRow Empty = new AttributeRow { Id = -1 };

        internal static bool IsEmpty(ref AttributeRow row)
        {
            return row.Id == Empty.Id;
        }

        /// <summary>
        /// Pins the buffer and hands its address to ReadGuid. AttributeWriter compares guids
        /// through this method.
        /// </summary>
        internal static Guid GetGuid(ref AttributeRow row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        /// <summary>
        /// Returns a new 16-byte array with the raw stored bytes.
        /// </summary>
        internal static byte[] GetGuidArray(ref AttributeRow row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
