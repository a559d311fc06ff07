namespace DatalayerFs
{
    /// <summary>
    /// The uvcs connection paths file: version 1.
    /// </summary>
    internal static class UvcsConnectionPathsFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
