namespace DatalayerFs
{
    /// <summary>
    /// The secured item tags file: version 1.
    /// </summary>
    internal static class SecuredItemTagsFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
