namespace DatalayerFs
{
    /// <summary>
    /// The uvcs connection servers file: version 1.
    /// </summary>
    internal static class UvcsConnectionServersFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
