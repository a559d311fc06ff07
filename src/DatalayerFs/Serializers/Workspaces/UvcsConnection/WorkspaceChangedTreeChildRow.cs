using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers.Workspaces.UvcsConnection
{
    /// <summary>
    /// One node of a stored changed tree (28 bytes): the WorkspaceTreeChildRow fields plus the
    /// replaced revision and protection, the node status and the checkout flag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct WorkspaceChangedTreeChildRow
    {
        internal uint NameOffset;
        internal uint ChildrenCount;
        internal uint ChildrenOffset;
        internal int RevisionIndex;
        internal int ReplacedRevisionIndex;
        internal short XlinkIndex;
        internal ushort FSProtection;
        internal ushort ReplacedFSProtection;
        internal byte Status;
        internal bool CheckedOut;

        internal const int StructSize = 28;
    }
}
