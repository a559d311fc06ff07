using System.Runtime.InteropServices;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// Workspace tree revision row of version 1 files: no identifier, no hash algorithm, an int
    /// size and a 20-byte hash (MD5, or SHA-1 on FIPS-compliant servers).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct WorkspaceTreeRevisionRow_Version1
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
        internal fixed byte Hash[20];

        internal const int ROW_LENGTH = 63;
        internal const int HASH_LENGTH = 20;
    }
}
