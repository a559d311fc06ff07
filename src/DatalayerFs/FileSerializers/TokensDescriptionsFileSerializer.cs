namespace DatalayerFs
{
    /// <summary>
    /// The tokens descriptions file: version 1.
    /// </summary>
    internal static class TokensDescriptionsFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
