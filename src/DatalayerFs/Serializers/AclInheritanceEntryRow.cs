/*
 * Fixed 12-byte row that links an ACL to an ACL it inherits from. It is laid out byte for byte
 * with Pack 1.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// An ACL that AclId inherits from.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct AclInheritanceEntryRow
    {
        internal const Int16 VERSION = 1;

        internal int Id;
        internal int AclId;
        internal int InheritedId;

        /// <summary>
        /// 12 is three 4-byte ints with no padding. It must match the field list.
        /// </summary>
        internal const int StructSize = 12;

        /// <summary>
        /// Readers treat a row whose Id is -1 as deleted.
        /// </summary>
        internal static readonly AclInheritanceEntryRow Empty = new AclInheritanceEntryRow { Id = -1 };

        internal static bool IsEmpty(ref AclInheritanceEntryRow row)
        {
            return row.Id == Empty.Id;
        }
    }
}
