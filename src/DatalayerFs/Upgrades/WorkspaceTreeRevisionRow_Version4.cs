using System.Runtime.InteropServices;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// Workspace tree revision row of version 4 files: the size widened to long. The same layout as
    /// WorkspaceTreeRevisionRow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct WorkspaceTreeRevisionRow_Version4
    {
        internal int Id;
        internal fixed byte Guid[16];
        internal int ItemId;
        internal int ParentId;
        internal int ChangesetId;
        internal int BranchId;
        internal long Size;
        internal long Timestamp;
        internal uint RepId;
        internal uint RepModuleId;
        internal short OwnerIndex;
        internal byte Type;
        internal byte HashAlgorithm;
        internal fixed byte Hash[32];

        internal const int ROW_LENGTH = 96;
        internal const int GUID_LENGTH = 16;
        internal const int HASH_LENGTH = 32;
    }
}
