namespace DatalayerFs
{
    /// <summary>
    /// The blob data file: version 1.
    /// </summary>
    internal static class BlobDataFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
