namespace DatalayerFs
{
    /// <summary>
    /// The item names file: version 1.
    /// </summary>
    internal static class ItemNamesFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
