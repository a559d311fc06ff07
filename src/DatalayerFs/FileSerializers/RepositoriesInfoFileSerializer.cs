namespace DatalayerFs
{
    /// <summary>
    /// The repositories info file: version 1.
    /// </summary>
    internal static class RepositoriesInfoFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
