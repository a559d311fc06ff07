/*
 * Keeps a working copy of a tree's shape in three maps: item to node, item to parent id, and
 * parent id to its set of child ids. The constructor fills them once from the starting tree, and
 * the TryApply overrides then change them one operation at a time. Each TryApply method checks all
 * of its conditions first and touches the maps only when every one holds; on failure it leaves the
 * maps unchanged and returns false with a message. GetSortedOperations hands copies of the merge
 * result's lists to the base class overload. EnablePathInUseProtection must be called before
 * sorting to have any effect.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Sorts merge and diff operations against a tree: an add needs its parent in place and its
    /// item not loaded yet, a delete needs its item, and a move needs its item, its destination
    /// parent, and a destination that is not inside the item itself. With path-in-use protection
    /// enabled, an add or a move also waits until no other item holds the name it takes. The
    /// tree itself is not changed: the parent and node of every item are followed in maps.
    /// </summary>
    public class TreeDependenciesChecker : DependenciesChecker
    {
        /// <summary>
        /// With a null tree every map stays empty, so any add or move fails because its parent is
        /// not loaded. The root is stored with a null parent id.
        /// </summary>
        public TreeDependenciesChecker(TreeNode tree)
        {
            if (tree != null)
                AddSubtree(tree, null);
        }

        /// <summary>
        /// IsNameFree reads the flag on every call, so it only affects operations tried after this
        /// call.
        /// </summary>
        public void EnablePathInUseProtection()
        {
            mbPathInUseProtection = true;
        }

        /// <summary>
        /// The adds, deletes and moves the merge applies; the result's lists are not changed.
        /// </summary>
        public List<Difference> GetSortedOperations(MergeTreeResult mergeResult)
        {
            return GetSortedOperations(
                new List<DiffChanged>(mergeResult.AddsToApply),
                new List<DiffChanged>(mergeResult.DeletesToApply),
                new List<DiffMoved>(mergeResult.MovesToApply));
        }

        /// <summary>
        /// Checked against the maps as they are now: once a delete has been applied, its items have
        /// no parent entry left, so IsUnder finds nothing for them. Example: deleting directory D
        /// matches a move whose source parent is D, and also one whose source parent E sits under
        /// D, because IsUnder walks from E up to D.
        /// </summary>
        public override bool IsSourceUnderDeleted(DiffMoved move, Difference deleted)
        {
            if (!deleted.IsDirectory)
                return false;

            if (move.SrcParentItemId.Equals(deleted.ItemId))
                return true;

            return IsUnder(move.SrcParentItemId, deleted.ItemId);
        }

        protected override bool TryApplyAdd(Difference op, out string error)
        {
            object itemId = op.ItemId;
            object parentId = op.ParentItemId;

            // Fails both for a duplicate add and for an add whose item is still in the tree, for
            // example one still waiting for its delete.
            if (mNodeByItem.ContainsKey(itemId))
            {
                error = string.Format("The item {0} is already loaded.", itemId);
                return false;
            }

            if (!mNodeByItem.ContainsKey(parentId))
            {
                error = string.Format("The parent of {0} is not loaded.", op.Path);
                return false;
            }

            // The name is the last part of the add's path. The parent comes from ParentItemId, not
            // from the path.
            string name = MergePathOperations.GetName(op.Path);

            if (!IsNameFree(parentId, name, itemId, out error))
                return false;

            // Only the maps get the new node; the real tree's nodes are never given children.
            AddItem(itemId, new TreeNode(name, op.RevInfo), parentId);
            error = null;
            return true;
        }

        protected override bool TryApplyDelete(Difference op, out string error)
        {
            if (!mNodeByItem.ContainsKey(op.ItemId))
            {
                error = string.Format("The item {0} is not loaded.", op.Path);
                return false;
            }

            RemoveSubtree(op.ItemId);
            error = null;
            return true;
        }

        protected override bool TryApplyMove(DiffMoved op, out string error)
        {
            object itemId = op.ItemId;
            object dstParentId = op.DstParentItemId;

            TreeNode node;
            if (!mNodeByItem.TryGetValue(itemId, out node))
            {
                error = string.Format("The item {0} is not loaded.", op.SrcPath);
                return false;
            }

            if (!mNodeByItem.ContainsKey(dstParentId))
            {
                error = string.Format("The parent of {0} is not loaded.", op.DstPath);
                return false;
            }

            // Example: moving A under A/B/C gives dstParentId C, and IsUnder(C, A) walks C, then
            // B, then A, so the move is refused. The Equals check catches a move of A directly
            // into A, which IsUnder does not count.
            if (dstParentId.Equals(itemId) || IsUnder(dstParentId, itemId))
            {
                error = string.Format(
                    "The item {0} cannot be moved inside itself ({1}).", op.SrcPath, op.DstPath);
                return false;
            }

            string name = MergePathOperations.GetName(op.DstPath);

            // The item's own id is passed so that renaming or moving it within its current parent
            // does not collide with itself.
            if (!IsNameFree(dstParentId, name, itemId, out error))
                return false;

            object srcParentId;
            // A root item has a null parent and no child set to update.
            if (mParentItemIdByItem.TryGetValue(itemId, out srcParentId) && srcParentId != null)
                GetChildren(srcParentId).Remove(itemId);

            mParentItemIdByItem[itemId] = dstParentId;
            GetChildren(dstParentId).Add(itemId);

            // A new node is built only when the name changes, keeping the old RevInfo, so the
            // tree's own nodes are never altered.
            if (node.Name != name)
                mNodeByItem[itemId] = new TreeNode(name, node.RevInfo);

            error = null;
            return true;
        }

        bool IsNameFree(object parentId, string name, object itemId, out string error)
        {
            error = null;

            // With protection off, any name is accepted, even one taken by a sibling.
            if (!mbPathInUseProtection)
                return true;

            foreach (object childId in GetChildren(parentId))
            {
                if (childId.Equals(itemId))
                    continue;

                // The comparison is ordinal, so "a" and "A" are different names. Every id in a
                // child set has a node, because AddItem and RemoveSubtree update both maps
                // together.
                if (string.Equals(mNodeByItem[childId].Name, name, StringComparison.Ordinal))
                {
                    error = string.Format("The name {0} is in use.", name);
                    return false;
                }
            }

            return true;
        }

        bool IsUnder(object itemId, object folderId)
        {
            object parent;
            int steps = 0;

            // Only strict ancestors count; the walk ends at a root (null parent) or at an id
            // missing from the map.
            while (mParentItemIdByItem.TryGetValue(itemId, out parent) && parent != null)
            {
                if (parent.Equals(folderId))
                    return true;

                // A chain longer than the number of mapped items can only repeat an id, so the
                // walk stops there with false instead of looping forever.
                if (++steps > mParentItemIdByItem.Count)
                    return false;

                itemId = parent;
            }

            return false;
        }

        void AddSubtree(TreeNode node, object parentId)
        {
            ChangedNode changedNode = node as ChangedNode;
            // Deleted nodes and the source side of moves are skipped together with their whole
            // subtree, so an item that also appears elsewhere in the tree is loaded at that other
            // place.
            if (changedNode != null && (changedNode.Deleted || changedNode.MovedSrc))
                return;

            // The first node seen for an item id wins; a later duplicate and all of its children
            // are ignored.
            if (mNodeByItem.ContainsKey(node.ItemId))
                return;

            AddItem(node.ItemId, node, parentId);

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
                AddSubtree(child, node.ItemId);
        }

        void AddItem(object itemId, TreeNode node, object parentId)
        {
            mNodeByItem[itemId] = node;
            mParentItemIdByItem[itemId] = parentId;

            if (parentId != null)
                GetChildren(parentId).Add(itemId);
        }

        void RemoveSubtree(object itemId)
        {
            object parentId;
            // The item is detached from its parent first; the loop then removes it and all its
            // descendants using an explicit stack instead of recursion.
            if (mParentItemIdByItem.TryGetValue(itemId, out parentId) && parentId != null)
                GetChildren(parentId).Remove(itemId);

            Stack<object> pending = new Stack<object>();
            pending.Push(itemId);

            while (pending.Count > 0)
            {
                object current = pending.Pop();

                HashSet<object> children;
                if (mChildrenByItem.TryGetValue(current, out children))
                {
                    foreach (object child in children)
                        pending.Push(child);

                    mChildrenByItem.Remove(current);
                }

                mNodeByItem.Remove(current);
                mParentItemIdByItem.Remove(current);
            }
        }

        /// <summary>
        /// Creates and stores an empty set on first use, so merely asking for the children of an id
        /// adds an entry for it.
        /// </summary>
        HashSet<object> GetChildren(object itemId)
        {
            HashSet<object> result;
            if (!mChildrenByItem.TryGetValue(itemId, out result))
            {
                result = new HashSet<object>();
                mChildrenByItem.Add(itemId, result);
            }

            return result;
        }

        /// <summary>
        /// Protected, so that derived classes can read and change the item and parent maps
        /// directly.
        /// </summary>
        protected readonly Dictionary<object, TreeNode> mNodeByItem =
            new Dictionary<object, TreeNode>();
        protected readonly Dictionary<object, object> mParentItemIdByItem =
            new Dictionary<object, object>();

        readonly Dictionary<object, HashSet<object>> mChildrenByItem =
            new Dictionary<object, HashSet<object>>();
        bool mbPathInUseProtection;
    }
}
