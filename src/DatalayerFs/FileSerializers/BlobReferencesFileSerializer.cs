using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The blob references data file: version 1, rows of BlobReferenceRow.
    /// </summary>
    internal static class BlobReferencesFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<BlobReferenceRow>();
    }
}
