namespace DatalayerFs
{
    /// <summary>
    /// The review titles file: version 1.
    /// </summary>
    internal static class ReviewTitlesFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
