namespace DatalayerFs
{
    /// <summary>
    /// The purge extensions file: version 1.
    /// </summary>
    internal static class PurgeExtensionsFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
