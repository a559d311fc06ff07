using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The items data file: version 1, rows of ItemRow.
    /// </summary>
    internal static class ItemsFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<ItemRow>();
    }
}
