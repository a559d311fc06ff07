namespace DatalayerFs
{
    /// <summary>
    /// The xlink data file: version 1.
    /// </summary>
    internal static class XlinkDataFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
