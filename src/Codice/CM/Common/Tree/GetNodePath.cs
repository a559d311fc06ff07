/*
 * Rebuilds node paths by prepending ancestor names found through a parent cache.
 */
namespace Codice.CM.Common.Tree
{
    public static class GetNodePath
    {
        public static string GetFullCmPath<T>(T node, ParentNodeCache<T> parentNodeCache)
            where T : TreeNode
        {
            return GetFullPath(node, parentNodeCache, '/');
        }

        /// <summary>
        /// Walks up until it meets an ancestor with an empty name, taken as the root, and puts the
        /// separator in front. Example: root "" &gt; "src" &gt; "a.cs" gives "a.cs", then
        /// "src/a.cs", then "/src/a.cs". When no such ancestor is met, the result is the separator
        /// for an empty-named directory and null otherwise.
        /// </summary>
        public static string GetFullPath<T>(T node, ParentNodeCache<T> parentNodeCache, char pathSeparator)
            where T : TreeNode
        {
            string result = node.Name;
            T parent = node;

            while (parentNodeCache.TryGetParent(parent, out parent))
            {
                if (string.IsNullOrEmpty(parent.Name))
                    return pathSeparator + result;

                result = parent.Name + pathSeparator + result;
            }

            if (node.Name != string.Empty || !node.IsDirectory())
                return null;

            return pathSeparator.ToString();
        }

        /// <summary>
        /// Uses the same upward walk but stops at baseNode: returns "/" when node is baseNode and
        /// null when baseNode is not an ancestor. Example: base "src" with node "src/lib/x" gives
        /// "/lib/x".
        /// </summary>
        public static string GetRelativeCmPath<T>(T node, T baseNode, ParentNodeCache<T> parentNodeCache)
            where T : TreeNode
        {
            if (ReferenceEquals(node, baseNode))
                return "/";

            string cmPath = node.Name;
            T parent = node;
            while (parentNodeCache.TryGetParent(parent, out parent))
            {
                if (ReferenceEquals(parent, baseNode))
                    return "/" + cmPath;

                cmPath = parent.Name + "/" + cmPath;
            }

            return null;
        }
    }
}
