namespace DatalayerFs
{
    /// <summary>
    /// The purge paths file: version 1.
    /// </summary>
    internal static class PurgePathsFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
