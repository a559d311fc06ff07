using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A replicated object that stands for one not replicated yet: its negated object id and its
    /// guid, and whether the object arrived later (IsFixed).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct ReferenceRow
    {
        internal const Int16 VERSION = 1;

        internal int Id;
        internal fixed byte Guid[16];
        internal bool IsFixed;

        internal const int StructSize = 21;
        internal const int GUID_LENGTH = 16;

        internal static readonly ReferenceRow Empty = new ReferenceRow { Id = -1 };

        internal static bool IsEmpty(ref ReferenceRow row)
        {
            return row.Id == Empty.Id;
        }

        internal static Guid GetGuid(ref ReferenceRow row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetGuidArray(ref ReferenceRow row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
