namespace DatalayerFs
{
    /// <summary>
    /// The workspace share names file: version 1.
    /// </summary>
    internal static class WorkspaceShareNamesFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
