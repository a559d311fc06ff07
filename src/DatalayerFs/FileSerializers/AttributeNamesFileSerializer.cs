namespace DatalayerFs
{
    /// <summary>
    /// The attribute names file: version 1.
    /// </summary>
    internal static class AttributeNamesFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
