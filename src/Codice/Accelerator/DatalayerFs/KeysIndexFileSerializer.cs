using System.Runtime.CompilerServices;

using Codice.Accelerator.DatalayerFs.Serializers;

namespace Codice.Accelerator.DatalayerFs
{
    /// <summary>
    /// The keys index file of a namespace: rows of KeyRow.
    /// </summary>
    internal static class KeysIndexFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<KeyRow>();
    }
}
