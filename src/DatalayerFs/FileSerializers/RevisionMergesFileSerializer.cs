using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The revision merges data file: version 1, rows of RevisionMergeRow.
    /// </summary>
    internal static class RevisionMergesFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<RevisionMergeRow>();
    }
}
