/*
 * Answers whether a child name is taken under a parent node, caching each parent's set of child
 * names by the parent's item id. A parent's set is built from its children on the first query.
 * AddNameInUse, DeleteNameInUse and CleanNodeChildren keep the set in step with later edits, and
 * the first two do nothing until a set exists, since the first query reads the tree anyway. Nodes
 * with no revision are never cached and report every name as free.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal class NameInUseCachedChecker
    {
        internal bool IsChildNameInUse(string childName, TreeNode node)
        {
            if (node.RevInfo == null)
                return false;

            Dictionary<string, object> hashedNames;

            if (!mHashedNamesByParentId.TryGetValue(node.RevInfo.ItemId, out hashedNames))
            {
                hashedNames = BuildChildrenNamesHash(node);
                mHashedNamesByParentId[node.RevInfo.ItemId] = hashedNames;
            }

            return hashedNames.ContainsKey(childName);
        }

        internal void AddNameInUse(string childName, TreeNode node)
        {
            if (node.RevInfo == null)
                return;

            Dictionary<string, object> hashedNames;

            if (!mHashedNamesByParentId.TryGetValue(node.RevInfo.ItemId, out hashedNames))
                return;

            // Dictionary.Add throws ArgumentException if this name is already recorded for the
            // parent.
            hashedNames.Add(childName, null);
        }

        internal void DeleteNameInUse(string childName, TreeNode node)
        {
            if (node.RevInfo == null)
                return;

            Dictionary<string, object> hashedNames;

            if (!mHashedNamesByParentId.TryGetValue(node.RevInfo.ItemId, out hashedNames))
                return;

            hashedNames.Remove(childName);
        }

        internal void CleanNodeChildren(TreeNode node)
        {
            if (node.RevInfo == null)
                return;

            // Dropping the set makes the next query rebuild it from the node's current children.
            mHashedNamesByParentId.Remove(node.RevInfo.ItemId);
        }

        private static Dictionary<string, object> BuildChildrenNamesHash(TreeNode node)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            if (!node.HasChildren)
                return result;

            foreach (TreeNode child in node.Children)
            {
                // If two counted children share a name, Add throws here.
                if (IsNodeNameNeeded(child))
                    result.Add(child.Name, null);
            }

            return result;
        }

        private static bool IsNodeNameNeeded(TreeNode node)
        {
            ChangedNode chnode = node as ChangedNode;

            if (chnode == null)
                return true;

            // Children marked deleted, or left behind as a move source, no longer hold their name,
            // so they are left out of the set.
            return !chnode.Deleted && !chnode.MovedSrc;
        }

        Dictionary<long, Dictionary<string, object>> mHashedNamesByParentId =
           new Dictionary<long, Dictionary<string, object>>();
    }
}
