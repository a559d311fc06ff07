namespace DatalayerFs
{
    /// <summary>
    /// The review comment specs file: version 1.
    /// </summary>
    internal static class ReviewCommentSpecsFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
