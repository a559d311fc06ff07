namespace DatalayerFs
{
    /// <summary>
    /// The uvcs connections metadata id file: version 1.
    /// </summary>
    internal static class UvcsConnectionsMetadataIdFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
