namespace DatalayerFs
{
    /// <summary>
    /// Byte lengths of the content hashes stored in the data files.
    /// </summary>
    internal static class HashAlgorithms
    {
        internal const int SHA2_20SIZE = 20;
        internal const int SHA2_256SIZE = 32;
    }
}
