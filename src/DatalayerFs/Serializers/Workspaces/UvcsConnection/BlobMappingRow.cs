/*
 * Defines a packed row of three ints. Pack = 1 with sequential layout yields exactly twelve bytes.
 */
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers.Workspaces.UvcsConnection
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct BlobMappingRow
    {
        internal const short VERSION = 1;

        internal int WorkspaceRevId;
        internal int VcsRevId;
        internal int VcsTargetRepOffset;

        /// <summary>
        /// 3 fields × 4 bytes = 12. Update this whenever fields change.
        /// </summary>
        internal const int STRUCT_SIZE = 12;
    }
}
