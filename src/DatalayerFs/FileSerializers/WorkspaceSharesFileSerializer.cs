using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Workspaces;

namespace DatalayerFs
{
    /// <summary>
    /// The workspace shares data file: version 1, rows of WorkspaceShareRow.
    /// </summary>
    internal static class WorkspaceSharesFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<WorkspaceShareRow>();
    }
}
