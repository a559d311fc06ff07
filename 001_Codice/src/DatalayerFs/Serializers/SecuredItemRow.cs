using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// An item secured with its own ACL, optionally for one branch.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct SecuredItemRow
    {
        internal const Int16 VERSION = 1;

        internal int Id;
        internal int OwnerId;
        internal long Timestamp;
        internal int ItemId;
        internal int AclId;
        internal int AffectedBranchId;
        internal long TagOffset;

        internal const int StructSize = 36;

        internal static readonly SecuredItemRow Empty = new SecuredItemRow { Id = -1 };

        internal static bool IsEmpty(ref SecuredItemRow row)
        {
            return row.Id == Empty.Id;
        }
    }
}
