using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The reference data file: version 1, rows of ReferenceRow.
    /// </summary>
    internal static class ReferenceFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<ReferenceRow>();
    }
}
