using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The review comments data file: version 3, rows of ReviewCommentRow.
    /// </summary>
    internal static class ReviewCommentsFileSerializer
    {
        internal const short kFileSerializerType = 3;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<ReviewCommentRow>();
    }
}
