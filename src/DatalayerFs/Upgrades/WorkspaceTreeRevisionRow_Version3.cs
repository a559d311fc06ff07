/*
 * Fixes the byte layout of a version 3 workspace tree revision row, with a 16-byte Guid after Id.
 * Pack = 1 leaves no padding, so the fields add up to ROW_LENGTH, 92 bytes:
 * 4+16+4+4+4+4+4+8+4+4+2+1+1+32.
 */
using System.Runtime.InteropServices;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// Workspace tree revision row of version 3 files: adds the revision identifier.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct WorkspaceTreeRevisionRow_Version3
    {
        internal int Id;
        internal fixed byte Guid[16];
        internal int ItemId;
        internal int ParentId;
        internal int ChangesetId;
        internal int BranchId;
        internal int Size;
        internal long Timestamp;
        internal uint RepId;
        internal uint RepModuleId;
        internal short OwnerIndex;
        internal byte Type;
        internal byte HashAlgorithm;
        internal fixed byte Hash[32];

        internal const int ROW_LENGTH = 92;
        internal const int GUID_LENGTH = 16;
        internal const int HASH_LENGTH = 32;
    }
}
