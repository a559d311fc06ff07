/*
 * Fixed 52-byte row for one attribute value set on an object. Its first 28 bytes follow the
 * AclObjectRow layout, so AclObjectReader and AclObjectWriter can read and write its owner and
 * ACL.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One attribute value set on an object; the value is in the attribute values file (ValueOffset,
    /// -1: none). Owner and ACL sit where AclObjectRow reads them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct AttributeRealizationRow
    {
        internal const Int16 VERSION = 1;

        /// <summary>
        /// Id at byte 0, Guid at 4 to 19, OwnerId at 20, AclId at 24. These are the positions
        /// AclObjectWriter writes to.
        /// </summary>
        internal int Id;
        internal fixed byte Guid[16];
        internal int OwnerId;
        internal int AclId;
        internal long Timestamp;
        internal int AttributeId;
        internal int SourceObject;
        internal long ValueOffset;

        /// <summary>
        /// 52 = 4 + 16 + 4 + 4 + 8 + 4 + 4 + 8 bytes, with no padding because of Pack 1.
        /// </summary>
        internal const int StructSize = 52;
        internal const int GUID_LENGTH = 16;

        internal static readonly AttributeRealizationRow Empty = new AttributeRealizationRow { Id = -1 };

        internal static bool IsEmpty(ref AttributeRealizationRow row)
        {
            return row.Id == Empty.Id;
        }

        internal static Guid GetGuid(ref AttributeRealizationRow row)
        {
            // The fixed buffer is pinned so its address can be passed to ReadGuid.
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        /// <summary>
        /// Copies the 16 stored bytes as they are, with no conversion to a Guid.
        /// </summary>
        internal static byte[] GetGuidArray(ref AttributeRealizationRow row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Guid)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
