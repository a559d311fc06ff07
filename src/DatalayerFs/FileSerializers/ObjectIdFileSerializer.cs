namespace DatalayerFs
{
    /// <summary>
    /// The object id file: version 1.
    /// </summary>
    internal static class ObjectIdFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
