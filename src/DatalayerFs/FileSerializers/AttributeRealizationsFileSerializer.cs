using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The attribute realizations data file: version 1, rows of AttributeRealizationRow.
    /// </summary>
    internal static class AttributeRealizationsFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<AttributeRealizationRow>();
    }
}
