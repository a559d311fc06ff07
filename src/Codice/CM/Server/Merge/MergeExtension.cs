/*
 * Picks the ancestor changesets for a merge and tells whether its source is already connected to
 * its destination; it also removes a subtree from a tree of changed nodes. CalculateConnections
 * reads the option flags of a MergeSource to choose one of three ancestors: the caller's fixed
 * ancestor, the source's parent, or a common-ancestor search that depends on the strategy. Its
 * calculator and connection checker are built lazily from the provider. ChangedNodeDeleter walks
 * the subtree breadth first and deletes deferred directories bottom up. Its helpers share one
 * ChangedParentFinder and one SimpleCopiedItems, so every detach or reattach updates both.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.Utils;

namespace Codice.CM.Server.Merge
{
    public class CalculateConnections
    {
        public CalculateConnections(
            MergeStrategy strategy,
            MergeConnectionsProvider dataProvider)
        {
            mStrategy = strategy;
            mMergeConnectionsProvider = dataProvider;
        }

        /// <summary>
        /// Manual and interval merges are checked first and give a one-element list with the
        /// caller's ancestorCsetId, so a source flagged both interval and cherrypick still uses
        /// that ancestor. A cherrypick alone gives the source's parent, read with trId, so only the
        /// source changeset's own changes are merged. Otherwise the strategy's calculator searches
        /// both histories, and the list may hold more than one id.
        /// </summary>
        internal List<long> CalculateCommonAncestors(
            MergeSource mergeSource,
            Guid trId)
        {
            if (IsCustomAncestor(mergeSource.mergeOptions))
            {
                List<long> ancestor = new List<long>(1);
                ancestor.Add(mergeSource.ancestorCsetId);
                return ancestor;
            }

            if (IsDeltaMerge(mergeSource.mergeOptions))
            {
                List<long> startPath = new List<long>();
                long parent = mMergeConnectionsProvider.GetParent(mergeSource.srcCsetId, trId);
                startPath.Add(parent);

                return startPath;
            }

            return GetCommonAncestorCalculator().GetCommonAncestors(mergeSource.srcCsetId, mergeSource.dstCsetId);
        }

        /// <summary>
        /// With the interval flag, the whole range from ancestorCsetId to srcCsetId is checked
        /// against the destination. Otherwise only the source changeset is checked, and the
        /// cherrypick flag is passed as fuseHistory.
        /// </summary>
        internal bool Connected(MergeSource mergeSource)
        {
            if (IsMergeOptionEnabled(mergeSource, MergeOptions.Interval))
            {
                return GetConnectedRevisionsChecker().IsIntervalParentOf(
                    mergeSource.ancestorCsetId, mergeSource.srcCsetId, mergeSource.dstCsetId);
            }

            bool fuseHistory = IsMergeOptionEnabled(
                mergeSource, MergeOptions.Cherrypick);

            return GetConnectedRevisionsChecker().IsChangesetParentOf(
                mergeSource.srcCsetId, mergeSource.dstCsetId, fuseHistory);
        }

        internal bool IsValidInterval(MergeSource mergeSource)
        {
            // Used in merge interval checks. Checks if the origin is immediate ancestor of the source.
            // Checking the if the origin is an ancestor of the destination is not enough, as the direct
            // parent between the source and the origin needs to be registered so that the node for the
            // source is built using the direct parent as ancestor.
            return GetConnectedRevisionsChecker().IsChangesetDirectParentOf(
                mergeSource.ancestorCsetId, mergeSource.srcCsetId);
        }

        /// <summary>
        /// Same split as Connected: an interval is asked about as a range, anything else as a
        /// single source changeset.
        /// </summary>
        internal bool IsAlreadySubtracted(MergeSource mergeSource)
        {
            if (IsMergeOptionEnabled(mergeSource, MergeOptions.Interval))
            {
                return GetConnectedRevisionsChecker().IsIntervalAlreadySubtracted(
                    mergeSource.ancestorCsetId, mergeSource.srcCsetId, mergeSource.dstCsetId);
            }

            return GetConnectedRevisionsChecker().IsChangesetAlreadySubtracted(
                    mergeSource.srcCsetId, mergeSource.dstCsetId);
        }

        /// <summary>
        /// Both cases carry their own ancestor, which CalculateCommonAncestors returns unchanged.
        /// </summary>
        static bool IsCustomAncestor(MergeOptions options)
        {
            if (MergeOptionsChecker.IsManual(options))
                return true;
            if (MergeOptionsChecker.IsInterval(options))
                return true;

            return false;
        }

        static bool IsDeltaMerge(MergeOptions options)
        {
            return MergeOptionsChecker.IsCherrypick(options);
        }

        internal long AddVirtualAncestorCset(
            long ancestor0, long ancestor1)
        {
            return mMergeConnectionsProvider.AddVirtualAncestorCset(
                ancestor0, ancestor1);
        }

        internal void AddMergeLink(MergeLink link)
        {
            mMergeConnectionsProvider.AddMergeLink(link);
        }

        /// <summary>
        /// Every bit of option must be set in mergeOptions, so a combined flag value matches only
        /// when all its parts are present.
        /// </summary>
        bool IsMergeOptionEnabled(MergeSource mergeSource, MergeOptions option)
        {
            return (mergeSource.mergeOptions & option) == option;
        }

        /// <summary>
        /// Created on the first call and reused, so the provider's connected-revisions source is
        /// fetched once per instance.
        /// </summary>
        ConnectedRevisions<long, MergeLink> GetConnectedRevisionsChecker()
        {
            if (mConnectedRevisionsChecker == null)
                mConnectedRevisionsChecker = new ConnectedRevisions<long, MergeLink>(
                    GetConnectionRevisionsProvider());

            return mConnectedRevisionsChecker;
        }

        /// <summary>
        /// mStrategy is read only when the calculator is first built.
        /// </summary>
        ICommonAncestor<long> GetCommonAncestorCalculator()
        {
            if (mCommonAncestorCalculator == null)
                mCommonAncestorCalculator = BuildCommonAncestorCalculator();

            return mCommonAncestorCalculator;
        }

        ICommonAncestorProvider<long> GetCommonAncestorProvider()
        {
            return mMergeConnectionsProvider.GetCommonAncestorProvider();
        }

        IMergeConnectedRevisionsProvider<long> GetConnectionRevisionsProvider()
        {
            return mMergeConnectionsProvider.GetConnectedRevisionsProvider();
        }

        /// <summary>
        /// Any strategy other than Weight falls back to the recursive calculator.
        /// </summary>
        ICommonAncestor<long> BuildCommonAncestorCalculator()
        {
            if (mStrategy == MergeStrategy.Weight)
                return new WeightCommonAncestor<long>(GetCommonAncestorProvider());

            return new RecursiveCommonAncestor<long>(GetCommonAncestorProvider());
        }

        MergeStrategy mStrategy;
        MergeConnectionsProvider mMergeConnectionsProvider;

        ICommonAncestor<long> mCommonAncestorCalculator;
        ConnectedRevisions<long, MergeLink> mConnectedRevisionsChecker;
    }
}

namespace Codice.CM.Server.Merge
{
    internal static class ChangedNodeDeleter
    {
        /// <summary>
        /// A leaf is handled directly. For a directory, a breadth-first pass deletes leaf children
        /// at once and stacks directories that still hold children. Popping the stack afterwards
        /// visits them deepest first, so a directory is checked only after its removable children
        /// are gone. Example: root R holds directory S, which holds file f. R's pass queues S and
        /// pushes R. S's pass deletes f, finds S empty and deletes it. When R is popped, it has no
        /// children left.
        /// </summary>
        internal static void Delete(
            ChangedNode node,
            ChangedNode tree,
            SimpleCopiedItems simpleCopied)
        {
            // Built over the whole tree, so parent lookups also work for move sources and
            // destinations outside the deleted subtree.
            ChangedParentFinder parentFinder = new ChangedParentFinder(tree);

            if (!node.HasChildren)
            {
                DeleteNode(node, null, node, parentFinder, simpleCopied);
                return;
            }

            Queue<ChangedNode> paths = new Queue<ChangedNode>();
            Stack<ChangedNode> toRemove = new Stack<ChangedNode>();

            paths.Enqueue(node);

            while (paths.Count > 0)
            {
                ChangedNode currentNode = paths.Dequeue();

                // Children are walked from last to first, so RemoveChildAt and the removals inside
                // DeleteNode do not shift indices still to be visited.
                for (int i = currentNode.ChildrenCount - 1; i >= 0; i--)
                {
                    TreeNode child = currentNode.GetChild(i);

                    ChangedNode childChanged = child as ChangedNode;

                    // Plain TreeNode children are dropped directly, without touching the parent
                    // finder or the copied set.
                    if (childChanged == null)
                    {
                        currentNode.RemoveChildAt(i);
                        continue;
                    }

                    if (childChanged.MovedSrc)
                        continue;

                    if (!childChanged.HasChildren)
                    {
                        DeleteNode(childChanged, currentNode, node, parentFinder, simpleCopied);
                        continue;
                    }

                    paths.Enqueue(childChanged);
                }

                if (!currentNode.HasChildren)
                {
                    DeleteNode(currentNode, null, node, parentFinder, simpleCopied);
                    continue;
                }

                // Directories still holding children wait until the whole subtree has been
                // visited. These include subdirectories not yet processed and nodes kept as
                // deletion records.
                toRemove.Push(currentNode);
            }

            while (toRemove.Count > 0)
            {
                DeleteNode(toRemove.Pop(), null, node, parentFinder, simpleCopied);
            }
        }

        /// <summary>
        /// Leaves a moved source untouched, turns the node into a deletion record when CanBeRemoved
        /// refuses, or otherwise detaches it. A null parent means the caller did not know it, so
        /// the finder supplies it.
        /// </summary>
        static void DeleteNode(
            ChangedNode node,
            ChangedNode parent,
            ChangedNode deletedRoot,
            ChangedParentFinder parentFinder,
            SimpleCopiedItems simpleCopied)
        {
            if (node.MovedSrc)
                return;

            if (!CanBeRemoved(node, deletedRoot, parentFinder, simpleCopied))
            {
                ConvertToDeleted(node, parentFinder, simpleCopied);
                return;
            }

            if (!node.MovedDst)
            {
                RemoveChangedChild(
                    parent == null ? parentFinder.GetParent(node) : parent,
                    node, parentFinder, simpleCopied);
                return;
            }

            // The node is a moved destination. If the source is deleted, both the
            // source and the destination are removed. Otherwise, we convert the node to a
            // deleted one.

            ChangedNode movedDst = node;
            ChangedNode movedSrc = movedDst.GetMoveReference();

            ChangedNode movedDstParent = parentFinder.GetParent(movedDst);
            ChangedNode movedSrcParent = parentFinder.GetParent(movedSrc);

            // the source will be a descendant of the deleted node
            if (movedSrcParent.Deleted || IsUnderDeleted(movedSrc, deletedRoot, parentFinder))
            {
                // Both ends of the move go. The source's parent is then checked, so that deleted
                // directories left empty by this removal are pruned upward.
                RemoveChangedChild(movedSrcParent, movedSrc, parentFinder, simpleCopied);
                RemoveChangedChild(movedDstParent, movedDst, parentFinder, simpleCopied);

                RemovedUnneededDeleted(movedSrcParent, parentFinder, simpleCopied);
                return;
            }

            ConvertToDeleted(node, parentFinder, simpleCopied);
        }

        static void SetChangedAsDeleted(
            ChangedNode node,
            SimpleCopiedItems simpleCopied)
        {
            node.Status = TreeNodeStatus.Deleted;
            node.CheckedOut = false;
            simpleCopied.RemoveSimpleCopied(node.ItemId);
        }

        // deleted directories don't need to be cached if it's not necessary
        // they can be computed on fly
        static void RemovedUnneededDeleted(
            ChangedNode chg,
            ChangedParentFinder parentFinder,
            SimpleCopiedItems simpleCopied)
        {
            // Climbs while the current node is a childless deletion whose parent is also a
            // deletion, detaching it at each step. It stops at a node with children, at a
            // non-deleted node, or where the parent is missing or not deleted. Example: deleted P
            // holds only deleted D, which has just lost its last child. D is removed from P, and
            // then P is checked the same way against its own parent.
            while (chg != null
                   && chg.Deleted)
            {
                if (chg.HasChildren)
                    return;

                ChangedNode parent = parentFinder.GetParent(chg);

                if (parent == null || !parent.Deleted)
                    return;

                RemoveChangedChild(parent, chg, parentFinder, simpleCopied);
                chg = parent;
            }
        }

        static void ConvertToDeleted(
            ChangedNode node,
            ChangedParentFinder parentFinder,
            SimpleCopiedItems simpleCopied)
        {
            if (node.Deleted)
                return;

            if (!node.MovedDst)
            {
                SetChangedAsDeleted(node, simpleCopied);
                return;
            }

            // if the source is not a descendant of the deleted node,
            // restore the node and convert it to deleted, exchanging the moved from and
            // to references so the moved destination is the one being used
            ChangedNode mvDst = node;
            ChangedNode mvSrc = GetMovedSource(mvDst);

            ChangedNode mvDstParent = parentFinder.GetParent(mvDst);
            ChangedNode mvSrcParent = parentFinder.GetParent(mvSrc);

            // The destination takes the source's name and loses its moved status, so once
            // reattached it stands where the source was, as a normal node about to be marked
            // deleted.
            mvDst.Name = mvSrc.Name;
            mvDst.Status = TreeNodeStatus.Normal;
            mvDst.SetMoveReference(null);

            // Both nodes are detached first, which clears their finder entries. AddChangedChild
            // must run afterwards, so the finder records the source's parent as the node's new
            // parent.
            RemoveChangedChild(mvSrcParent, mvSrc, parentFinder, simpleCopied);
            RemoveChangedChild(mvDstParent, mvDst, parentFinder, simpleCopied);

            AddChangedChild(mvSrcParent, node, parentFinder);

            SetChangedAsDeleted(node, simpleCopied);
        }

        static void AddChangedChild(
            ChangedNode parent,
            ChangedNode child,
            ChangedParentFinder parentFinder)
        {
            parent.AddChildWithoutChecks(child);
            parentFinder.UpdateParent(child, parent);
        }

        /// <summary>
        /// Every removal of a ChangedNode in this class goes through here, so the tree, the finder
        /// and the simple-copied set stay in step.
        /// </summary>
        static void RemoveChangedChild(
            ChangedNode parent,
            ChangedNode child,
            ChangedParentFinder parentFinder,
            SimpleCopiedItems simpleCopied)
        {
            parent.RemoveChild(child);
            parentFinder.RemoveParent(child);
            simpleCopied.RemoveSimpleCopied(child.ItemId);
        }

        /// <summary>
        /// A childless node can be removed when it was added, is a simple copy, or is not the
        /// deleted root. The deleted root itself can be removed only when it is a move destination
        /// whose source also falls under the deletion. Otherwise the root stays as a deletion
        /// record.
        /// </summary>
        static bool CanBeRemoved(
            ChangedNode node,
            ChangedNode deletedRoot,
            ChangedParentFinder parentFinder,
            SimpleCopiedItems simpleCopied)
        {
            if (node.HasChildren)
                return false;

            if (node.Added)
                return true;

            if (node.Copied && simpleCopied.IsSimpleCopied(node.ItemId))
                return true;

            if (node != deletedRoot)
                return true;

            // The deleted root has no children, and if it's not a move, it cannot be removed
            if (!node.MovedDst)
                return false;

            // The deleted node has no children, its a movdst, so we check the
            // source to determine if we can remove it. We traverse its parents,
            // and if we find the deleted root, it can be removed
            ChangedNode mvSrc = GetMovedSource(node);
            return IsUnderDeleted(mvSrc, deletedRoot, parentFinder);
        }

        /// <summary>
        /// Checks chg itself and then each ancestor. Any node already marked deleted counts, as
        /// does the deleted root. Reaching a node with no parent gives false.
        /// </summary>
        static bool IsUnderDeleted(
            ChangedNode chg,
            ChangedNode deletedRoot,
            ChangedParentFinder parentFinder)
        {
            while (chg != null)
            {
                if (chg.Deleted)
                    return true;

                if (chg == deletedRoot)
                    return true;

                chg = parentFinder.GetParent(chg);
            }
            return false;
        }

        static ChangedNode GetMovedSource(ChangedNode mvDst)
        {
            ChangedNode movedSource = mvDst.GetMoveReference();

            if (movedSource == null)
            {
                throw new Exception(string.Format(
                    "The moved source cannot be null for {0}",
                    mvDst.ItemId));
            }
            return movedSource;
        }
    }
}
