namespace DatalayerFs
{
    /// <summary>
    /// The job strings file: version 1.
    /// </summary>
    internal static class JobStringsFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
