namespace DatalayerFs
{
    /// <summary>
    /// The workspace tree names file: version 1.
    /// </summary>
    internal static class WorkspaceTreeNamesFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
