using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers.Workspaces.UvcsConnection
{
    /// <summary>
    /// One fully checked directory (8 bytes): its item id, then the file offset of its mount id
    /// row in the mount ids file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct FullyCheckedDirectoryRow
    {
        internal int ItemId;
        internal int MountIdOffset;

        internal const int StructSize = 8;

        internal FullyCheckedDirectoryRow(int itemId, int mountIdOffset)
        {
            ItemId = itemId;
            MountIdOffset = mountIdOffset;
        }
    }
}
