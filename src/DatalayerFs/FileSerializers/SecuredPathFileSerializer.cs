namespace DatalayerFs
{
    /// <summary>
    /// The secured path file: version 1.
    /// </summary>
    internal static class SecuredPathFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
