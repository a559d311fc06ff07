namespace DatalayerFs
{
    /// <summary>
    /// The workspace uvcs blob target repositories file: version 1.
    /// </summary>
    internal static class WorkspaceUvcsBlobTargetRepositoriesFileSerializer
    {
        internal const short kFileSerializerType = 1;
    }
}
