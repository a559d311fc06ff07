using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers.Workspaces.UvcsConnection
{
    /// <summary>
    /// One node of a stored workspace tree (20 bytes). The children of a directory are stored
    /// together, ChildrenCount rows from ChildrenOffset (0 for none). RevisionIndex is the row
    /// number in the revisions file and XlinkIndex the position in the xlinks file (-1: none).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct WorkspaceTreeChildRow
    {
        internal uint NameOffset;
        internal uint ChildrenCount;
        internal uint ChildrenOffset;
        internal int RevisionIndex;
        internal short XlinkIndex;
        internal ushort FSProtection;

        internal const int StructSize = 20;
    }
}
