using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The replication log data file: version 1, rows of ReplicationLogRow.
    /// </summary>
    internal static class ReplicationLogFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<ReplicationLogRow>();
    }
}
