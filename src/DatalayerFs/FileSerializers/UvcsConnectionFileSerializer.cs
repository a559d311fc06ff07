using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Workspaces;

namespace DatalayerFs
{
    /// <summary>
    /// The uvcs connection data file: version 1, rows of UvcsConnectionRow.
    /// </summary>
    internal static class UvcsConnectionFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<UvcsConnectionRow>();
    }
}
