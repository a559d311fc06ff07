using System;
using System.Runtime.InteropServices;

using DatalayerFs.Serializers;

namespace DatalayerFs.Serializers.Workspaces
{
    /// <summary>
    /// A workspace repository shared with a user, under a name of the workspace share names file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct WorkspaceShareRow
    {
        internal const Int16 VERSION = 1;

        internal int UserId;
        internal uint RepId;
        internal uint RepDeprecatedModuleId;
        internal long NameOffset;

        internal const int StructSize = 20;

        internal static readonly WorkspaceShareRow Empty = new WorkspaceShareRow { UserId = -1 };

        internal static bool IsEmpty(ref WorkspaceShareRow row)
        {
            return row.UserId == Empty.UserId;
        }
    }
}
