using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The purge revisions data file: version 1, rows of PurgeRevisionRow.
    /// </summary>
    internal static class PurgeRevisionsFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<PurgeRevisionRow>();
    }
}
