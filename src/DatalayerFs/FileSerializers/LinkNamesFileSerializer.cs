namespace DatalayerFs
{
    /// <summary>
    /// The link names file: version 1.
    /// </summary>
    internal static class LinkNamesFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
