using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The secured item data file: version 1, rows of SecuredItemRow.
    /// </summary>
    internal static class SecuredItemFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<SecuredItemRow>();
    }
}
