namespace DatalayerFs
{
    /// <summary>
    /// The repository info file: version 1.
    /// </summary>
    internal static class RepositoryInfoFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
