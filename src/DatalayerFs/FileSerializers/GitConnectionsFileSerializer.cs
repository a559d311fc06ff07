namespace DatalayerFs
{
    /// <summary>
    /// The git connections file: version 4.
    /// </summary>
    internal static class GitConnectionsFileSerializer
    {
        internal const short kFileSerializerType = 4;
    }
}
