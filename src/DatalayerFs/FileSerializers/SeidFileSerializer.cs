namespace DatalayerFs
{
    /// <summary>
    /// The seid file: version 1.
    /// </summary>
    internal static class SeidFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
