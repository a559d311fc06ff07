/*
 * Packed layout of an item row, 4 + 16 + 4 + 8 + 1 = 33 bytes, mapped onto the items file. An Id
 * of -1, as in Empty, marks a deleted row. GetGuid decodes the id bytes through ReadGuid, while
 * GetGuidArray returns the 16 stored bytes as they are.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One item of a repository.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct ItemRow
    {
        internal const Int16 VERSION = 1;

        internal int Id;
        internal fixed byte Guid[16];
        internal int OwnerId;
        internal long Timestamp;
        internal byte Type;

        internal const int StructSize = 33;
        internal const int GUID_LENGTH = 16;

        internal static readonly ItemRow Empty = new ItemRow { Id = -1 };

        internal static bool IsEmpty(ref ItemRow row)
        {
            // Only Id is compared, so a real item must never have an Id of -1.
            return row.Id == Empty.Id;
        }

        internal static Guid GetGuid(ref ItemRow row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetGuidArray(ref ItemRow row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
