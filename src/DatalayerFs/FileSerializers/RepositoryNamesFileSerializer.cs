namespace DatalayerFs
{
    /// <summary>
    /// The repository names file: version 1.
    /// </summary>
    internal static class RepositoryNamesFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
