using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The replication log mapping data file: version 1, rows of IdOffsetIndexRow.
    /// </summary>
    internal static class ReplicationLogMappingFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<IdOffsetIndexRow>();
    }
}
