namespace DatalayerFs
{
    /// <summary>
    /// The workspace git lfs revisions data file: version 1, rows of several sizes (no row-size check).
    /// </summary>
    internal static class WorkspaceGitLfsRevisionsFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal const int kMaxRowSize = -1;
    }
}
