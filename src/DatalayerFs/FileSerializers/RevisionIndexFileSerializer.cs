using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The revision index data file: version 3, rows of IdOffsetIndexRow.
    /// </summary>
    internal static class RevisionIndexFileSerializer
    {
        internal const short kFileSerializerType = 3;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<IdOffsetIndexRow>();
    }
}
