namespace DatalayerFs
{
    /// <summary>
    /// The branch names file: version 1.
    /// </summary>
    internal static class BranchNamesFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
