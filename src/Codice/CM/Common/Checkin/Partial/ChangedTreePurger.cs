/*
 * Prunes a workspace changed tree in place down to the nodes a partial checkin needs. PurgeTree
 * first collects the item ids of moved destinations, then walks breadth first, removing unneeded
 * files at once and pushing each directory with its parent on a stack. Popping the stack
 * afterwards judges children before parents, so directories emptied by pruning are removed too,
 * and unneeded checked-out directories get their own revision recorded in the result finder. It
 * returns true for a null tree or when the root itself is not needed (the root is never detached),
 * false otherwise.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public static class ChangedTreePurger
    {
        public static bool PurgeTree(
            WorkspaceTreeChangedNode chgTree,
            IResultFinder resultFinder)
        {
            if (chgTree == null)
                return true;

            Queue<WorkspaceTreeChangedNode> changedTreeLevelByLevel =
                new Queue<WorkspaceTreeChangedNode>();

            // A root without children is not walked; only it sits on the stack and is judged
            // alone.
            if (chgTree.HasChildren)
                changedTreeLevelByLevel.Enqueue(chgTree);

            Stack<NodeWithParent<WorkspaceTreeChangedNode>> dirStackRemove =
                new Stack<NodeWithParent<WorkspaceTreeChangedNode>>();

            dirStackRemove.Push(
                new NodeWithParent<WorkspaceTreeChangedNode>(chgTree, null));

            // Computed before any removal so move sources are matched against every destination in
            // the full tree.
            HashSet<long> movedDstItemIdsCache = GetMovedDstItemIdsCache(chgTree);

            while (changedTreeLevelByLevel.Count > 0)
            {
                WorkspaceTreeChangedNode dir = changedTreeLevelByLevel.Dequeue();

                // Iterating backwards keeps the remaining indices valid when RemoveChild drops the
                // current child.
                for(int i = dir.ChildrenCount - 1; i >= 0; i--)
                {
                    WorkspaceTreeChangedNode chg = (WorkspaceTreeChangedNode)dir.GetChild(i);

                    if (!chg.IsDirectory())
                    {
                        if (IsFileNeeded(chg, movedDstItemIdsCache))
                            continue;

                        dir.RemoveChild(chg);
                        continue;
                    }

                    dirStackRemove.Push(
                        new NodeWithParent<WorkspaceTreeChangedNode>(chg, dir));

                    if (!chg.HasChildren)
                        continue;

                    // Nested xlinked directories stay on the stack but their contents are not
                    // walked, so their children are never purged one by one.
                    if (chg.Xlinked && chg != chgTree)
                        continue;

                    changedTreeLevelByLevel.Enqueue(chg);
                }
            }

            // Deeper directories were pushed later, so they pop first; the root, pushed first, is
            // judged last. A parent whose child directories were all removed here can then be
            // removed itself.
            while (dirStackRemove.Count > 0)
            {
                NodeWithParent<WorkspaceTreeChangedNode> dirNode = dirStackRemove.Pop();

                if (IsDirectoryNeeded(dirNode.Node, movedDstItemIdsCache))
                    continue;

                // Before an unneeded checked-out directory is dropped, its own revision info goes
                // to the finder unless the finder already has one.
                if (NeedRestoreOriginalRevision(dirNode.Node, chgTree, resultFinder))
                    resultFinder.UpdateResultRevision(
                        dirNode.Node.RevInfo.ItemId,
                        dirNode.Node.RevInfo);

                // The procedure cannot remove the changed tree.
                if (dirNode.Node == chgTree)
                    return true;

                // Parent is non-null here because only the root was pushed with a null parent, and
                // the root returns above.
                dirNode.Parent.RemoveChild(dirNode.Node);
            }

            return false;
        }

        /// <summary>
        /// A moved source is kept only if its destination is also in the tree; any other file stays
        /// if it carries a change flag or is checked out.
        /// </summary>
        static bool IsFileNeeded(
            WorkspaceTreeChangedNode chg,
            HashSet<long> movedDstItemIdsCache)
        {
            if (chg.MovedSrc)
                return movedDstItemIdsCache.Contains(chg.RevInfo.ItemId);

            return !chg.Normal || chg.CheckedOut;
        }

        /// <summary>
        /// Unlike files, having children keeps a directory, while being checked out alone does not.
        /// </summary>
        static bool IsDirectoryNeeded(
            WorkspaceTreeChangedNode chg,
            HashSet<long> movedDstItemIdsCache)
        {
            if (chg.MovedSrc)
                return movedDstItemIdsCache.Contains(chg.RevInfo.ItemId);

            if (chg.HasChildren)
                return true;

            return !chg.Normal;
        }

        /// <summary>
        /// Only checked-out, non-deleted, non-moved-source directories outside a nested xlink
        /// qualify, and only when the finder holds no revision for the item yet.
        /// </summary>
        static bool NeedRestoreOriginalRevision(
            WorkspaceTreeChangedNode chg,
            WorkspaceTreeChangedNode root,
            IResultFinder resultFinder)
        {
            if (chg.Deleted || chg.MovedSrc)
                return false;

            if (!chg.CheckedOut)
                return false;

            if (chg.Xlinked && chg != root)
                return false;

            return !resultFinder.ContainsRevisionForItem(chg.RevInfo.ItemId);
        }

        /// <summary>
        /// Scans every level, including inside nested xlinks, which PurgeTree does not descend
        /// into.
        /// </summary>
        static HashSet<long> GetMovedDstItemIdsCache(WorkspaceTreeChangedNode chgTree)
        {
            Queue<WorkspaceTreeChangedNode> changedTreeLevelByLevel = new();

            if (!chgTree.HasChildren)
                return new HashSet<long>();

            changedTreeLevelByLevel.Enqueue(chgTree);
            HashSet<long> movedDstItemIds = new HashSet<long>();

            while (changedTreeLevelByLevel.Count > 0)
            {
                WorkspaceTreeChangedNode dir = changedTreeLevelByLevel.Dequeue();

                foreach (WorkspaceTreeChangedNode chg in dir.Children)
                {
                    if (chg.MovedDst)
                        movedDstItemIds.Add(chg.RevInfo.ItemId);

                    if (chg.HasChildren)
                        changedTreeLevelByLevel.Enqueue(chg);
                }
            }
            return movedDstItemIds;
        }
    }
}
