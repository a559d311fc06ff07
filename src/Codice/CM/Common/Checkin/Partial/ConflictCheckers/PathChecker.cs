/*
 * Resolves paths against the head tree for the conflict checkers. A parent node is found by the
 * parent's item id plus the parent part of the path, and a child is found by the last path segment
 * under the caller's name comparison. IsSameLocation chains both lookups to test whether a given
 * item still sits at a given path.
 */
using System;

namespace Codice.CM.Common.Checkin.Partial.ConflictCheckers
{
    internal static class PathChecker
    {
        internal static bool IsNameInUse(
            Codice.CM.Common.Tree.TreeNode headParent, string path, System.StringComparison nameComparison)
        {
            Codice.CM.Common.Tree.TreeNode child = GetChildByName(headParent, path, nameComparison);
            return child != null;
        }

        internal static bool TryGetParent(
            object parentItemId, string path, IHeadNodeFinder headFinder,
            out Codice.CM.Common.Tree.TreeNode parent)
        {
            parent = GetParent(parentItemId, path, headFinder);
            return parent != null;
        }

        internal static bool IsSameLocation(
            object itemId, long parentItemId, string path,
            IHeadNodeFinder headFinder, System.StringComparison nameComparison)
        {
            // Any missing link, whether the parent node or the named child, counts as not the same
            // location. Callers then treat the item as moved.
            Codice.CM.Common.Tree.TreeNode head = GetParent(parentItemId, path, headFinder);
            if (head == null)
                return false;

            Codice.CM.Common.Tree.TreeNode headChild = GetChildByName(head, path, nameComparison);
            if (headChild == null)
                return false;

            // A matching name is not enough: the child found must be this very item. Another item
            // now under that name gives false.
            return headChild.ItemId.Equals(itemId);
        }

        internal static Codice.CM.Common.Tree.TreeNode GetChildByName(
            Codice.CM.Common.Tree.TreeNode parent,
            string path,
            System.StringComparison nameComparison)
        {
            var name = CmPath.GetName(path.AsSpan());
            // parent must be non-null. Callers pass a node they already got from TryGetParent or
            // checked against null.
            return parent.GetChildByName(name, nameComparison);
        }

        internal static bool IsCaseSensitiveSameName(
            string srcPath,
            string dstPath)
        {
            // This comparison is ordinal, so names that differ only in case count as different
            // here whatever nameComparison the caller uses elsewhere.
            return CmPath.GetName(srcPath.AsSpan()).Equals(
                CmPath.GetName(dstPath.AsSpan()), System.StringComparison.Ordinal);
        }

        static Codice.CM.Common.Tree.TreeNode GetParent(
            object parentItemId, string path,
            IHeadNodeFinder headFinder)
        {
            return headFinder.GetItemNode(parentItemId, CmPath.GetParent(path.AsSpan()));
        }
    }
}
