using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// The ACL assigned to a repository object.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct AclObjectRow
    {
        internal const Int16 VERSION = 1;

        internal int Id;
        internal int AclId;

        internal const int StructSize = 8;

        internal static readonly AclObjectRow Empty = new AclObjectRow { Id = -1 };

        internal static bool IsEmpty(ref AclObjectRow row)
        {
            return row.Id == Empty.Id;
        }
    }
}
