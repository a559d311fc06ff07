using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The reviews data file: version 3, rows of ReviewRow.
    /// </summary>
    internal static class ReviewsFileSerializer
    {
        internal const short kFileSerializerType = 3;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<ReviewRow>();
    }
}
