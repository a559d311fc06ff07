using System.Runtime.CompilerServices;

using DatalayerFs.Serializers.Workspaces.UvcsConnection;

namespace DatalayerFs
{
    /// <summary>
    /// The workspace uvcs blob mapping data file: version 1, rows of BlobMappingRow.
    /// </summary>
    internal static class WorkspaceUvcsBlobMappingFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<BlobMappingRow>();
    }
}
