using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// The part that every repository object row with an ACL shares (branches, labels, attributes,
    /// links, secured items): its id first, and its owner and ACL after 16 bytes of its own fields.
    /// The rows are read at the stride of each file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct AclObjectRow
    {
        internal const Int16 VERSION = 1;

        internal int Id;
        internal fixed byte Fields[16];
        internal int OwnerId;
        internal int AclId;

        internal const int StructSize = 28;

        internal static readonly AclObjectRow Empty = new AclObjectRow { Id = -1 };

        internal static bool IsEmpty(ref AclObjectRow row)
        {
            return row.Id == Empty.Id;
        }
    }
}
