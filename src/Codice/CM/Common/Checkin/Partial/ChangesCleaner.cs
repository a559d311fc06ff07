/*
 * Prunes a changed-node tree after a partial checkin so that only what is still pending remains.
 * The public CleanChanges walks the tree breadth first and pushes onto a stack each node the
 * changes finder reports as changed for the mount. It then pops that stack, so deeper nodes are
 * handled before their ancestors. Each popped node is removed from its parent, or reset through
 * Reset (optionally kept checked out), or, for the root, reset or reported as fully cleaned.
 * Before a checked-out or deleted node is dropped or reset, its revision may be recorded through
 * the result finder, and moved pairs are resolved through MovedNodesWithParentCache, whose entries
 * go away along with the source nodes.
 */
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using System.Collections.Generic;

using Codice.CM.Common;
namespace Codice.CM.Common.Checkin.Partial { 
 
public static class ChangesCleaner<T> where T : ChangedNode
{
    /// <summary>
    /// Lets the caller decide, for a checked-out or directory leaf below the root, whether it stays
    /// in the tree checked out instead of being removed.
    /// </summary>
    public interface ICheckinLocksUpdater
    {
        bool KeepFileCheckedOut(T chg);
    }

    /// <summary>
    /// Returns true only when the mount root itself was a change and ends with no children and no
    /// xlink, meaning the whole tree was cleaned; no changes at all gives false.
    /// </summary>
    public static bool CleanChanges(
        MountPointId mountId,
        T mountChgTree,
        IChangesFinder ciChangesFinder,
        ICheckinLocksUpdater checkinLocksUpdater,
        IResultFinder resultFinder,
        MovedNodesWithParentCache<T> movedWithParentCache)
    {
        if (mountChgTree == null)
            throw new System.NotSupportedException(
                "Changed tree cannot be null.");

        Stack<NodeWithParent<T>> ciChanges =
            GetCheckinChangesToProcess(
                mountId, mountChgTree, movedWithParentCache, ciChangesFinder);

        return CleanChanges(
            mountChgTree, ciChanges, movedWithParentCache,
            checkinLocksUpdater, resultFinder);
    }

    static Stack<NodeWithParent<T>> GetCheckinChangesToProcess(
        MountPointId mountId,
        T mountChgTree,
        MovedNodesWithParentCache<T> movedWithParentCache,
        IChangesFinder ciChangesFinder)
    {
        Stack<NodeWithParent<T>> result = new Stack<NodeWithParent<T>>();

        Queue<NodeWithParent<T>> queueBranches = new Queue<NodeWithParent<T>>();
        // The root has no parent, so its entry carries default(T); the root is never removed
        // through a parent, since the cleaning loop handles it separately.
        queueBranches.Enqueue(new NodeWithParent<T>(mountChgTree, default(T)));

        HashSet<long> alreadyProcessedMoves = new HashSet<long>();

        while (queueBranches.Count > 0)
        {
            NodeWithParent<T> chgInfo = queueBranches.Dequeue();

            if (chgInfo.Node.Moved)
            {
                // HashSet.Add returns true the first time an item id is seen, so the first node
                // met for a moved item is skipped together with its subtree; the second one,
                // source or destination, goes on, and a source is swapped for its cached
                // destination and that destination's parent.
                if (alreadyProcessedMoves.Add(chgInfo.Node.RevInfo.ItemId))
                    continue;

                if (chgInfo.Node.MovedSrc)
                {
                    chgInfo = movedWithParentCache.GetDestination(
                        chgInfo.Node.RevInfo.ItemId);
                }
            }

            object itemId = GetItemId(chgInfo.Node, mountChgTree);
            // Results are pushed in breadth-first order, so popping later yields the deepest nodes
            // first and the root, if changed, last.
            if (ciChangesFinder.IsItemChanged(mountId, itemId))
                result.Push(chgInfo);

            if (!chgInfo.Node.HasChildren)
                continue;

            // Children of an xlinked node other than the root are not searched with this mount id.
            if (chgInfo.Node.Xlinked && chgInfo.Node != mountChgTree)
                continue;

            foreach (T child in chgInfo.Node.Children)
            {
                queueBranches.Enqueue(
                    new NodeWithParent<T>(child, chgInfo.Node));
            }
        }

        return result;
    }

    /// <summary>
    /// The root is looked up by RevInfo.ItemId and every other node by ItemId.
    /// </summary>
    static object GetItemId(T chg, T root)
    {
        return chg == root ? chg.RevInfo.ItemId : chg.ItemId;
    }

    static bool CleanChanges(
        T mountChgRoot,
        Stack<NodeWithParent<T>> ciChanges,
        MovedNodesWithParentCache<T> movedWithParentCache,
        ICheckinLocksUpdater checkinLocksUpdater,
        IResultFinder resultFinder)
    {
        if (ciChanges.Count == 0)
            return false;

        do
        {
            NodeWithParent<T> ciChange = ciChanges.Pop();

            // The root sits at the bottom of the stack, so reaching it ends the loop; it is never
            // removed, only reset when children or an xlink remain.
            if (ciChange.Node == mountChgRoot)
            {
                if (NeedRestoreOriginalRevision(ciChange.Node, resultFinder))
                    SaveResultRevision(ciChange.Node, resultFinder);

                if (!ciChange.Node.HasChildren && !ciChange.Node.Xlinked)
                    return true;

                ConvertToNormal(ciChange.Node, movedWithParentCache, false);
                return false;
            }

            // Deleted descendants are pruned first; if any child survives, the HasChildren branch
            // calls ConvertToNormal, which throws for a deleted node.
            if (ciChange.Node.Deleted)
                CleanDeletedChildren(ciChange);

            // A node that still has children after its descendants were processed stays as a
            // container, so it is reset instead of removed.
            if (ciChange.Node.HasChildren)
            {
                if (NeedRestoreOriginalRevision(ciChange.Node, resultFinder))
                    SaveResultRevision(ciChange.Node, resultFinder);

                ConvertToNormal(ciChange.Node, movedWithParentCache, false);
                continue;
            }

            // A file that is not checked out is dropped without recording any revision.
            if (!ciChange.Node.CheckedOut && !ciChange.Node.IsDirectory())
            {
                CleanChange(ciChange.Node, ciChange.Parent, movedWithParentCache);
                continue;
            }

            if (checkinLocksUpdater.KeepFileCheckedOut(ciChange.Node))
            {
                ConvertToNormal(ciChange.Node, movedWithParentCache, true);
                continue;
            }

            if (NeedRestoreOriginalRevision(ciChange.Node, resultFinder))
                SaveResultRevision(ciChange.Node, resultFinder);

            CleanChange(ciChange.Node, ciChange.Parent, movedWithParentCache);
        }
        while (ciChanges.Count > 0);

        return false;
    }

    /// <summary>
    /// Xlinked nodes are recorded by xlink GUID, other nodes by item id.
    /// </summary>
    static void SaveResultRevision(T chg, IResultFinder resultFinder)
    {
        if (chg.Xlinked)
        {
            resultFinder.UpdateXlinkResultRevision(
                chg.Xlink.GUID, chg.RevInfo);
            return;
        }

        resultFinder.UpdateResultRevision(chg.RevInfo.ItemId, chg.RevInfo);
    }

    /// <summary>
    /// Walks only deleted descendants, breadth first. Leaves are removed at once; inner deleted
    /// nodes are stacked and popped deepest first, so one emptied by removing its children is
    /// removed too, while one that keeps a non-deleted child stays. The starting node is never
    /// stacked and is left to the caller.
    /// </summary>
    static void CleanDeletedChildren(NodeWithParent<T> deleted)
    {
        if (!deleted.Node.HasChildren)
            return;

        Queue<NodeWithParent<T>> queue = new Queue<NodeWithParent<T>>();
        Stack<NodeWithParent<T>> stackToClean = new Stack<NodeWithParent<T>>();

        queue.Enqueue(deleted);

        while (queue.Count > 0)
        {
            NodeWithParent<T> parent = queue.Dequeue();

            if (!parent.Node.HasChildren)
            {
                parent.Parent.RemoveChild(parent.Node);
                continue;
            }

            foreach (T child in parent.Node.Children)
            {
                if (!child.Deleted)
                    continue;
                queue.Enqueue(new NodeWithParent<T>(child, parent.Node));
            }

            if (parent.Node != deleted.Node)
                stackToClean.Push(parent);
        }

        while (stackToClean.Count > 0)
        {
            NodeWithParent<T> toClean = stackToClean.Pop();
            if (toClean.Node.HasChildren)
                continue;
            toClean.Parent.RemoveChild(toClean.Node);
        }
    }

    /// <summary>
    /// Marks the node checked out when asked or when IsChangedDirectoryCheckoutNeeded requires it,
    /// and for a former move destination removes the node returned by GetSource from its parent and
    /// drops the cache entry. The status is saved first so the move check sees the value from
    /// before Reset.
    /// </summary>
    static void ConvertToNormal(
        T chg, MovedNodesWithParentCache<T> movedWithParentCache, bool bKeepCheckedout)
    {
        if (chg.Deleted)
            throw new System.NotSupportedException(
                "A deleted directory cannot contain changes after the ci operation.");

        TreeNodeStatus originalStatus = chg.Status;

        chg.Reset();

        if (bKeepCheckedout || 
            IsChangedDirectoryCheckoutNeeded.IsNeeded(chg))
            chg.CheckedOut = true;

        if (originalStatus != TreeNodeStatus.MovedDst)
            return;

        long itemId = chg.RevInfo.ItemId;

        NodeWithParent<T> movedDst =
            movedWithParentCache.GetSource(itemId);

        movedDst.Parent.RemoveChild(movedDst.Node);
        movedWithParentCache.Remove(itemId);
    }

    static void CleanChange(
        T chg, T parent, MovedNodesWithParentCache<T> movedWithParentCache)
    {
        // A move destination also takes its source node out of the tree and the cache, so no half
        // of the move is left behind.
        parent.RemoveChild(chg);

        if (!chg.MovedDst)
            return;

        long itemId = chg.RevInfo.ItemId;

        NodeWithParent<T> movedDst = movedWithParentCache.GetSource(itemId);
        movedDst.Parent.RemoveChild(movedDst.Node);
        movedWithParentCache.Remove(itemId);
    }

    /// <summary>
    /// Only checked-out or deleted nodes need their revision recorded. An xlinked node needs it
    /// only when it has no children; other nodes only while the result finder holds no revision for
    /// the item, so the first one recorded is kept.
    /// </summary>
    static bool NeedRestoreOriginalRevision(
        T chg, IResultFinder resultFinder)
    {
        if (!chg.CheckedOut && !chg.Deleted)
            return false;

        if (chg.Xlinked)
            return !chg.HasChildren;

        return !resultFinder.ContainsRevisionForItem(
            chg.RevInfo.ItemId);
    }
}
}
