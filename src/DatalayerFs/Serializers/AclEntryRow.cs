using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// The permissions (Permissions flags) that one SEID is granted and denied in an ACL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct AclEntryRow
    {
        internal const Int16 VERSION = 1;

        internal int Id;
        internal int AclId;
        internal int SeidId;
        internal int Granted;
        internal int Denied;
        internal int OverrideGranted;
        internal int OverrideDenied;

        internal const int StructSize = 28;

        internal static readonly AclEntryRow Empty = new AclEntryRow { Id = -1 };

        internal static bool IsEmpty(ref AclEntryRow row)
        {
            return row.Id == Empty.Id;
        }
    }
}
