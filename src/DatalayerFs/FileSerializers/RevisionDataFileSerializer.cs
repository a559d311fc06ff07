using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The revision data data file: version 3, rows of RevisionRow.
    /// </summary>
    internal static class RevisionDataFileSerializer
    {
        internal const short kFileSerializerType = 3;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<RevisionRow>();
    }
}
