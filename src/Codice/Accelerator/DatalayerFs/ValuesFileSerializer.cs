using System.Runtime.CompilerServices;

using Codice.Accelerator.DatalayerFs.Serializers;

namespace Codice.Accelerator.DatalayerFs
{
    /// <summary>
    /// The values file of a namespace: rows of ValueRow.
    /// </summary>
    internal static class ValuesFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<ValueRow>();
    }
}
