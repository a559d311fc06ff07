using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The purges data file: version 1, rows of PurgeRow.
    /// </summary>
    internal static class PurgesFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<PurgeRow>();
    }
}
