namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// While the intermediate merge tree is built, an item whose path collides with another is
    /// parked on a virtual path: its own path decorated with its item id, which no other item of
    /// the tree can take.
    /// </summary>
    internal static class MergeVirtualPath
    {
        internal static string GetVirtualPath(string path, object itemId)
        {
            return path + GetDecoration(itemId);
        }

        internal static bool IsVirtualPath(string path, object itemId)
        {
            return path != null && path.EndsWith(GetDecoration(itemId));
        }

        static string GetDecoration(object itemId)
        {
            return VIRTUAL_PATH_DECORATOR + itemId;
        }

        const string VIRTUAL_PATH_DECORATOR = "~virtual~";
    }
}
