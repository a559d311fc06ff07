namespace DatalayerFs
{
    /// <summary>
    /// The repositories triggers file: version 2.
    /// </summary>
    internal static class RepositoriesTriggersFileSerializer
    {
        internal const short kFileSerializerType = 2;
    }
}
