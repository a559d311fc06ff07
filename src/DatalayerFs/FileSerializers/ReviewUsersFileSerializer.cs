using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The review users data file: version 1, rows of ReviewUserRow.
    /// </summary>
    internal static class ReviewUsersFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<ReviewUserRow>();
    }
}
