namespace DatalayerFs
{
    /// <summary>
    /// The attribute values file: version 1.
    /// </summary>
    internal static class AttributeValuesFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
