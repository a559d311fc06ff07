using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The link realizations data file: version 1, rows of LinkRealizationRow.
    /// </summary>
    internal static class LinkRealizationsFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<LinkRealizationRow>();
    }
}
