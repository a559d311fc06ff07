using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The attribute data file: version 1, rows of AttributeRow.
    /// </summary>
    internal static class AttributeFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<AttributeRow>();
    }
}
