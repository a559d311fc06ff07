using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The repositories data file: version 3, rows of RepositoryRow.
    /// </summary>
    internal static class RepositoriesFileSerializer
    {
        internal const short kFileSerializerType = 3;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<RepositoryRow>();
    }
}
