namespace DatalayerFs
{
    /// <summary>
    /// The label names file: version 1.
    /// </summary>
    internal static class LabelNamesFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
