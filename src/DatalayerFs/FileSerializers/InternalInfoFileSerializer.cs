namespace DatalayerFs
{
    /// <summary>
    /// The internal info file: version 3.
    /// </summary>
    internal static class InternalInfoFileSerializer
    {
        internal const short kFileSerializerType = 3;
    }
}
