using System.Runtime.InteropServices;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// Workspace tree revision row of version 2 files: adds the hash algorithm and widens the hash
    /// to 32 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct WorkspaceTreeRevisionRow_Version2
    {
        internal int Id;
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

        internal const int ROW_LENGTH = 76;
        internal const int HASH_LENGTH = 32;
    }
}
