using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The purge file types data file: version 1, rows of PurgeFileTypeRow.
    /// </summary>
    internal static class PurgeFileTypesFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<PurgeFileTypeRow>();
    }
}
