using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A workspace object shared with a user.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct WorkspaceShareRow
    {
        internal const Int16 VERSION = 1;

        internal int UserId;
        internal int RepId;
        internal int RepDeprecatedModuleId;
        internal byte ObjectType;
        internal int ObjectId;

        internal const int StructSize = 17;

        internal static readonly WorkspaceShareRow Empty = new WorkspaceShareRow { UserId = -1 };

        internal static bool IsEmpty(ref WorkspaceShareRow row)
        {
            return row.UserId == Empty.UserId;
        }
    }
}
