using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The child item index data file: version 1, rows of IdOffsetIndexRow.
    /// </summary>
    internal static class ChildItemIndexFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<IdOffsetIndexRow>();
    }
}
