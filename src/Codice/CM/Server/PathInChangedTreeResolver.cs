/*
 * Turns an item id into its path inside a changed tree. It first searches the tree depth-first for
 * a node whose revision has that item id, ignoring deleted and moved-source branches of the tree,
 * then joins the names found along the way. An empty string means the item was not found.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    internal static class PathInChangedTreeResolver
    {
        internal static string Resolve(long itemId, ChangedNode tree)
        {
            List<ChangedNode> path = new List<ChangedNode>();

            if (!WalkForItem(itemId, tree, path))
            {
                return string.Empty;
            }

            // path[0] is the tree root itself and its name is not used. For a chain root → "src" →
            // "a.cs" the result is "/src/a.cs".
            string result = string.Empty;

            for (int n = 1; n < path.Count; n++)
            {
                result = result + "/" + path[n].Name;
            }

            return result;
        }

        /// <summary>
        /// Returns true when itemId is found below parent. On success, result holds the nodes from
        /// parent down to the match in root-first order, because each level inserts itself at index
        /// 0 while the recursion unwinds. The parent itself is never matched, only its children.
        /// </summary>
        private static bool WalkForItem(long itemId, ChangedNode parent, List<ChangedNode> result)
        {
            if (!parent.HasChildren)
            {
                return false;
            }

            bool bFound = false;

            foreach (ChangedNode child in parent.Children)
            {
                // Skipping a deleted or moved-source child also skips its whole subtree.
                if (child.Deleted || child.MovedSrc)
                {
                    continue;
                }

                if (child.RevInfo != null && child.RevInfo.ItemId == itemId)
                {
                    result.Add(child);
                    bFound = true;
                    break;
                }

                if (!child.HasChildren)
                {
                    continue;
                }

                // A failed subtree search adds nothing to result, so the next sibling starts from
                // a clean list.
                bFound = WalkForItem(itemId, child, result);

                if (bFound)
                {
                    break;
                }
            }

            if (bFound)
            {
                result.Insert(0, parent);
            }

            return bFound;
        }
    }
}
