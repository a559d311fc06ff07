/*
 * Deletes a workspace changed node and its subtree from a changed tree, keeping the entries that
 * must remain as deletions. Leaves are handled during a breadth-first walk, while directories are
 * pushed on a stack and handled after it, so each directory is judged once its children are gone.
 * For each node, DeleteNode either detaches it, converts it into a deleted entry, or, for a moved
 * destination, removes both halves or turns the destination back into a deletion at the source's
 * place. A lazily filled parent cache, fed as the walk goes, serves path building and move-source
 * lookups. With the duplicate check on, deleted siblings for the same item are merged.
 */
using System.Collections.Generic;

using Codice.LogWrapper;


namespace Codice.CM.Common.Tree
{
    public static class WorkspaceChangedNodeDeleter
    {
        /// <summary>
        /// Runs the deletion with the duplicate check on.
        /// </summary>
        public static void Delete<T>(
            T node,
            T parent,
            T tree)
            where T : WorkspaceTreeChangedNode
        {
            Delete(node, parent, tree, true);
        }

        /// <summary>
        /// duplicatedProtectionCheck turns on the search for another deleted sibling with the same
        /// item. That search decides whether the deletion root can be removed, and whether siblings
        /// are merged on conversion.
        /// </summary>
        public static void Delete<T>(
            T node,
            T parent,
            T tree,
            bool duplicatedProtectionCheck)
            where T : WorkspaceTreeChangedNode
        {
            ParentNodeCacheWithLazyFill<T> parentNodeCache =
                new ParentNodeCacheWithLazyFill<T>(tree);

            // Recorded first so that lookups on the root of the deletion do not force a fill of
            // the whole tree.
            parentNodeCache.SetNodeParent(node, parent);

            // A childless node is handled directly, as the root of the deletion.
            if (!node.HasChildren)
            {
                DeleteNode(node, parent, node, parentNodeCache, duplicatedProtectionCheck);
                return;
            }

            var treeQueue = new Queue<T>();
            // Directories are pushed in breadth-first order, so popping yields deeper ones first
            // and each parent after its children.
            var nodesToDelete = new Stack<NodeWithParent<T>>();

            treeQueue.Enqueue(node);
            nodesToDelete.Push(new NodeWithParent<T>(node, parent));

            while (treeQueue.Count > 0)
            {
                T currentTree = treeQueue.Dequeue();

                // Iterate backwards to be able to safely remove the iterated child
                for (int i = currentTree.ChildrenCount - 1; i >= 0; i--)
                {
                    TreeNode child = currentTree.GetChild(i);

                    // Children that are not of type T are detached outright.
                    if (!(child is T childNode))
                    {
                        currentTree.RemoveChildAt(i);
                        continue;
                    }

                    parentNodeCache.SetNodeParent(childNode, currentTree);

                    // Moved sources are left in place; they are dealt with through their moved
                    // destination.
                    if (childNode.MovedSrc)
                        continue;

                    if (!childNode.HasChildren)
                    {
                        // This is the expected count after this child alone is removed. DeleteNode
                        // can also remove a sibling, such as a move source, and the index is then
                        // moved back by the extra removals. Example: with 5 children, i = 4 and
                        // numChildren = 4; if the count drops to 3, i becomes 3 before the loop's
                        // decrement.
                        int numChildren = currentTree.ChildrenCount - 1;
                        DeleteNode(childNode, currentTree,
                            node, parentNodeCache, duplicatedProtectionCheck);

                        if (currentTree.ChildrenCount < numChildren)
                            i -= numChildren - currentTree.ChildrenCount;

                        continue;
                    }

                    // Children that have children of their own are visited later and deleted only
                    // after the walk.
                    treeQueue.Enqueue(childNode);
                    nodesToDelete.Push(new NodeWithParent<T>(childNode, currentTree));
                }
            }

            // A directory whose children were all detached can now be removed; one with remaining
            // children fails CanBeRemoved and becomes a deleted entry.
            while (nodesToDelete.Count > 0)
            {
                NodeWithParent<T> pair = nodesToDelete.Pop();
                DeleteNode(pair.Node, pair.Parent, node,
                    parentNodeCache, duplicatedProtectionCheck);
            }
        }

        /// <summary>
        /// Decides the outcome for each node. Moved sources are left alone, and a node that cannot
        /// be removed becomes deleted. A removable plain node is detached from its parent, and a
        /// removable moved destination is handled together with its source below.
        /// </summary>
        static void DeleteNode<T>(
            T node,
            T parent,
            T deletedRoot,
            ParentNodeCacheWithLazyFill<T> parentNodeCache,
            bool duplicatedProtectionCheck)
            where T : WorkspaceTreeChangedNode
        {
            if (node.MovedSrc)
                return;

            if (!CanBeRemoved(node, parent, deletedRoot, parentNodeCache, duplicatedProtectionCheck))
            {
                ConvertToDeleted(node, parent, parentNodeCache, duplicatedProtectionCheck);
                return;
            }

            if (!node.MovedDst)
            {
                parent.RemoveChildByReference(node);
                return;
            }

            T movedSrcNode = (T)node.GetMoveReference();

            // The source parent comes from the cache, which fills from the whole tree on a miss.
            if (!parentNodeCache.TryGetParent(movedSrcNode, out T movedSrcParent))
                throw new System.ArgumentException("Missing moved source parent");

            // When the source sits under a deleted parent or inside the subtree being deleted,
            // both halves of the move are dropped. Deleted ancestors of the source that are left
            // empty are then pruned.
            if (movedSrcParent.Deleted ||
                IsUnderDeleted(movedSrcNode, deletedRoot, parentNodeCache))
            {
                movedSrcParent.RemoveChildByReference(movedSrcNode);
                parent.RemoveChildByReference(node);
                RemovedUnneededDeleted(movedSrcParent, parentNodeCache);
                return;
            }

            // The node is a moved dst and its moved src is
            // not deleted. That means that a duplicated deleted exists, so
            // the node must be converted to deleted, otherwise we could end up
            // with a duplicated deleted item in the tree.
            ConvertToDeleted(node, parent, parentNodeCache, duplicatedProtectionCheck);
        }

        /// <summary>
        /// Decides whether a node can simply be detached. Nodes with children never can, and copies
        /// and additions always can. Any other node below the deletion root can. The root itself
        /// can when it is a moved destination whose source parent is deleted. A root that is not a
        /// moved destination can only with the duplicate check on, and only when a deleted sibling
        /// for the same item already exists.
        /// </summary>
        static bool CanBeRemoved<T>(
            T node,
            T parent,
            T deletedRoot,
            ParentNodeCacheWithLazyFill<T> parentNodeCache,
            bool duplicatedProtectionCheck)
            where T : WorkspaceTreeChangedNode
        {
            if (node.HasChildren)
                return false;

            if (node.SimpleCopied || node.Added)
                return true;

            if (!ReferenceEquals(node, deletedRoot))
                return true;

            if (!node.MovedDst)
            {
                if (!duplicatedProtectionCheck)
                    return false;

                return IsAlreadyDeleted(node, parent, parentNodeCache);
            }

            T movedSrcNode = (T)node.GetMoveReference();

            // A moved destination with no move source throws NotSupportedException, and a source
            // with no known parent throws ArgumentException.
            if (movedSrcNode == null)
                throw new System.NotSupportedException(string.Format(
                    "The move source cannot be null for {0}",
                    GetNodePath.GetFullCmPath(node, parentNodeCache)));

            if (!parentNodeCache.TryGetParent(movedSrcNode, out T movedSrcParent))
                throw new System.ArgumentException("Missing moved source parent");

            return movedSrcParent.Deleted;
        }

        /// <summary>
        /// Turns a node into a deleted entry in place, or, for a moved destination, at the source's
        /// location. There the node takes the source's name, replaces the source under the source's
        /// parent and has its cached parent updated, so the move becomes a deletion of the original
        /// item. Already deleted nodes are left unchanged.
        /// </summary>
        static void ConvertToDeleted<T>(
            T node,
            T parent,
            ParentNodeCacheWithLazyFill<T> parentNodeCache,
            bool duplicatedProtectionCheck)
            where T : ChangedNode
        {
            if (node.Deleted)
                return;

            if (node.MovedDst)
            {
                T movedSrcNode = (T)node.GetMoveReference();

                if (movedSrcNode == null)
                    throw new System.NotSupportedException(string.Format(
                        "The move source cannot be null for {0}",
                        GetNodePath.GetFullCmPath(node, parentNodeCache)));

                if (!parentNodeCache.TryGetParent(movedSrcNode, out T movedSrcParent))
                    throw new System.ArgumentException("Missing moved source parent");

                node.Name = movedSrcNode.Name;
                parent.RemoveChildByReference(node);
                movedSrcParent.RemoveChildByReference(movedSrcNode);
                movedSrcParent.AddChildWithoutChecks(node);
                parentNodeCache.SetNodeParent(node, movedSrcParent);
                parent = movedSrcParent;
            }

            node.Reset();
            node.Status = TreeNodeStatus.Deleted;

            if (!duplicatedProtectionCheck)
                return;

            // With the check on, another deleted sibling with the same item is resolved. A
            // childless sibling is removed; otherwise a childless node is removed; otherwise the
            // sibling's children are merged into the node and the sibling is removed. Each case is
            // logged as an error.
            T brotherWithSameItem = GetDeletedBrotherByItem(node, parent);

            if (brotherWithSameItem == null)
                return;

            if (!brotherWithSameItem.HasChildren)
            {
                mLog.ErrorFormat(
                    "The item {0} under '{1}' is deleted twice (name '{2}' and '{3}'). " +
                    "Deleted at '{2}' without children is omitted",
                    ((TreeNode)node).ItemId,
                    GetNodePath.GetFullCmPath(parent, parentNodeCache),
                    brotherWithSameItem.Name,
                    node.Name);

                parent.RemoveChildByReference(brotherWithSameItem);
                return;
            }

            if (!node.HasChildren)
            {
                mLog.ErrorFormat(
                    "The item {0} under '{1}' is deleted twice (name '{2}' and '{3}'). " +
                    "Deleted at '{2}' without children is omitted",
                    ((TreeNode)node).ItemId,
                    GetNodePath.GetFullCmPath(parent, parentNodeCache),
                    brotherWithSameItem.Name,
                    node.Name);

                parent.RemoveChildByReference(node);
                return;
            }

            mLog.ErrorFormat(
                "The item {0} under '{1}' is deleted twice (name '{2}' and '{3}'). " +
                "Children are combined at '{3}' and '{2} is omitted.",
                ((TreeNode)node).ItemId,
                GetNodePath.GetFullCmPath(parent, parentNodeCache),
                brotherWithSameItem.Name,
                node.Name);

            CombineChildren(node, brotherWithSameItem.Children, parentNodeCache);
            parent.RemoveChildByReference(brotherWithSameItem);
        }

        /// <summary>
        /// Merges the children of a removed deleted entry into node by item id. Items node lacks
        /// are added, and items deleted on both sides are merged recursively with the old entry
        /// dropped. Any other clash is logged, and both entries are kept.
        /// </summary>
        static void CombineChildren<T>(T node, System.Collections.IEnumerable oldDeletedChildren,
            ParentNodeCacheWithLazyFill<T> parentNodeCache) where T : ChangedNode
        {
            if (oldDeletedChildren == null)
                return;

            foreach (T oldDeletedChild in oldDeletedChildren)
            {
                T sameItem = GetChildByItem(
                    node,
                    ((TreeNode)oldDeletedChild).ItemId);

                if (sameItem == null)
                {
                    node.AddChild(oldDeletedChild);
                    continue;
                }

                if (sameItem.Deleted && oldDeletedChild.Deleted)
                {
                    CombineChildren(sameItem, oldDeletedChild.Children, parentNodeCache);

                    mLog.DebugFormat(
                        "The item {0} is deleted twice at '{1}' & '{2}'. Omitted '{2}'.",
                        ((TreeNode)sameItem).ItemId,
                        GetNodePath.GetFullCmPath(sameItem, parentNodeCache),
                        GetNodePath.GetFullCmPath(oldDeletedChild, parentNodeCache));

                    continue;
                }

                mLog.ErrorFormat(
                    "There are 2 different changes for item {0} (at '{1}' & '{2}').",
                    ((TreeNode)sameItem).ItemId,
                    GetNodePath.GetFullCmPath(sameItem, parentNodeCache),
                    GetNodePath.GetFullCmPath(oldDeletedChild, parentNodeCache));

                node.AddChild(oldDeletedChild);
            }
        }

        /// <summary>
        /// Climbs the parent cache from node and returns true when deletedRoot is met, false at the
        /// root; the node itself counts.
        /// </summary>
        static bool IsUnderDeleted<T>(
            T node,
            T deletedRoot,
            ParentNodeCacheWithLazyFill<T> parentNodeCache)
            where T : ChangedNode
        {
            while (true)
            {
                if (ReferenceEquals(node, deletedRoot))
                    return true;

                if (!parentNodeCache.TryGetParent(node, out node))
                    return false;
            }
        }

        /// <summary>
        /// Prunes upward: a deleted, childless node whose parent is also deleted is detached, and
        /// the parent is then checked the same way. The walk stops at the first node that is not
        /// deleted, still has children, or has a parent that is not deleted.
        /// </summary>
        static void RemovedUnneededDeleted<T>(
            T node,
            ParentNodeCacheWithLazyFill<T> parentNodeCache)
            where T : ChangedNode
        {
            while (node != null)
            {
                if (!node.Deleted || node.HasChildren)
                    return;

                if (!parentNodeCache.TryGetParent(node, out T parent))
                    return;

                if (parent == null || !parent.Deleted)
                    return;

                parent.RemoveChildByReference(node);

                node = parent;
            }
        }

        /// <summary>
        /// With the duplicate check on, a deletion root is dropped when an existing deleted sibling
        /// already stands for the same item; the existing entry is kept and an error is logged.
        /// </summary>
        static bool IsAlreadyDeleted<T>(
            T node,
            T parent,
            ParentNodeCacheWithLazyFill<T> parentNodeCache)
            where T : ChangedNode
        {
            T alreadyDeleted = GetDeletedBrotherByItem(
                node,
                parent);

            if (alreadyDeleted == null)
                return false;

            mLog.ErrorFormat(
                "The item {0} under '{1}' is deleted twice (name '{2}' and '{3}'). " +
                "Deleted at '{3}' without children is omitted",
                ((TreeNode)node).ItemId,
                GetNodePath.GetFullCmPath(parent, parentNodeCache),
                alreadyDeleted.Name,
                node.Name);

            return true;
        }

        /// <summary>
        /// Returns the first sibling, other than node itself, that is deleted and has an equal item
        /// id, or null when there is none.
        /// </summary>
        static T GetDeletedBrotherByItem<T>(
            T node,
            T parent) where T : ChangedNode
        {
            foreach (TreeNode child in parent.Children)
            {
                if (ReferenceEquals(child, node))
                    continue;

                T otherChild = child as T;

                if (otherChild == null)
                    continue;

                if (!otherChild.Deleted)
                    continue;

                if (((TreeNode)otherChild).ItemId.Equals(((TreeNode)node).ItemId))
                    return otherChild;
            }

            return null;
        }

        /// <summary>
        /// Returns the first child whose item id equals itemId, cast to T.
        /// </summary>
        static T GetChildByItem<T>(T node, object itemId)
            where T : ChangedNode
        {
            foreach (TreeNode child in node.Children)
            {
                T childNode = child as T;
                if (child.ItemId.Equals(itemId))
                    return childNode;
            }

            return null;
        }

        /// <summary>
        /// Shared logger for the duplicate-deletion errors and the merge messages.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("TreeOperations");
    }
}
