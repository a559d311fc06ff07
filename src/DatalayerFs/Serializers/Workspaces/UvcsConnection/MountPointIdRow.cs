using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers.Workspaces.UvcsConnection
{
    /// <summary>
    /// One mount point id of the mount ids file (20 bytes): its GUID, then the file offset of its
    /// parent's row, or -1 for a root.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct MountPointIdRow
    {
        internal fixed byte Id[16];
        internal int ParentOffset;

        internal const int StructSize = 20;

        internal MountPointIdRow(Guid id, int parentOffset)
        {
            this = default(MountPointIdRow);
            fixed (byte* guidPointer = Id)
                WriteGuid.ToRowField(id, guidPointer);
            ParentOffset = parentOffset;
        }

        internal static Guid GetId(ref MountPointIdRow row)
        {
            fixed (byte* guidPointer = row.Id)
                return ReadGuid.FromRowField(guidPointer);
        }
    }
}
