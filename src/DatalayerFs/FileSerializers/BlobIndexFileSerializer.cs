using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The blob index data file: version 1, rows of BlobIndex.
    /// </summary>
    internal static class BlobIndexFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<BlobIndex>();
    }
}
