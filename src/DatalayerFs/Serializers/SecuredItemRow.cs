using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// An item secured with its own ACL, for one branch or (AffectedBranchId -1) all; TagOffset -1:
    /// no tag. OwnerId and AclId sit where AclObjectRow reads them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct SecuredItemRow
    {
        internal const Int16 VERSION = 1;

        internal int Id;
        internal int ItemId;
        internal int AffectedBranchId;
        internal long Timestamp;
        internal int OwnerId;
        internal int AclId;
        internal int TagOffset;

        internal const int StructSize = 32;

        internal static readonly SecuredItemRow Empty = new SecuredItemRow { Id = -1 };

        internal static bool IsEmpty(ref SecuredItemRow row)
        {
            return row.Id == Empty.Id;
        }
    }
}
