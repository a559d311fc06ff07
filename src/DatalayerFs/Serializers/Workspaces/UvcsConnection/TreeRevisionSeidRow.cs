namespace DatalayerFs.Serializers.Workspaces.UvcsConnection
{
    /// <summary>
    /// One owner of the workspace tree seids file: a string, then a group flag. Revision rows
    /// refer to it by its position in the file.
    /// </summary>
    internal readonly struct TreeRevisionSeidRow
    {
        internal readonly string Data;
        internal readonly bool IsGroup;

        internal TreeRevisionSeidRow(string data, bool isGroup)
        {
            Data = data;
            IsGroup = isGroup;
        }
    }
}
