namespace DatalayerFs
{
    /// <summary>
    /// The uvcs connection names file: version 1.
    /// </summary>
    internal static class UvcsConnectionNamesFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
