/*
 * Writes results held by an IResultFinder back into a changed tree. UpdateChgTree walks the tree
 * breadth first from the root; nested xlinks get their xlink and protection refreshed and their
 * subtrees skipped, while other nodes get protection and revision updated. Moved destinations also
 * update their source node found through the cache. For checked-out nodes the finder's entry is
 * then replaced with a checkout revision built on the updated revision.
 */
using System.Collections.Generic;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public static class ChangedTreeUpdater<
        T> where T : WorkspaceTreeChangedNode, new()
    {
        public static void UpdateChgTree(
            T chgTree,
            IResultFinder resultFinder,
            MovedNodesWithParentCache<T> movedWithParentCache)
        {
            if (chgTree == null)
                return;

            Queue<T> chgTreeLevelByLevel =
                new Queue<T>();

            chgTreeLevelByLevel.Enqueue(chgTree);

            while (chgTreeLevelByLevel.Count > 0)
            {
                T chg = chgTreeLevelByLevel.Dequeue();

                // The root is treated as an ordinary node even when it is xlinked.
                if (chg.Xlinked &&
                    chg != chgTree)
                {
                    UpdateXlink(chg, resultFinder);
                    continue;
                }

                UpdateRevision(chg, resultFinder, movedWithParentCache);

                if (!chg.HasChildren)
                    continue;

                foreach (T child in chg.Children)
                {
                    chgTreeLevelByLevel.Enqueue(child);
                }
            }
        }

        static void UpdateXlink(T chg, IResultFinder resultFinder)
        {
            if (chg.MovedSrc || chg.Deleted)
                return;

            Xlink xlink;
            if (resultFinder.TryGetResultXlink(chg.Xlink.GUID, out xlink))
                chg.Xlink = xlink;

            int itemFsProtection;
            // Protection is looked up by the GUID of the xlink that may have just been replaced
            // above.
            if (!resultFinder.TryGetXlinkResultFsProtection(
                    chg.Xlink.GUID, out itemFsProtection))
                return;

            chg.ItemFSProtection = itemFsProtection;
        }

        static void UpdateRevision(
            T chg,
            IResultFinder resultFinder,
            MovedNodesWithParentCache<T> movedWithParentCache)
        {
            if (chg.MovedSrc || chg.Deleted)
                return;

            long itemId = chg.RevInfo.ItemId;

            int itemFsProtection;
            // Protection is applied even when CanUpdateRevision later rejects the revision.
            if (resultFinder.TryGetResultFsProtection(
                    itemId, out itemFsProtection))
            {
                chg.ItemFSProtection = itemFsProtection;

                // GetSource is expected to return the source node for every moved destination's
                // item id.
                if (chg.MovedDst)
                    movedWithParentCache.GetSource(
                        chg.RevInfo.ItemId).Node.ItemFSProtection = itemFsProtection;
            }

            RevisionInfo revInfo;
            if (!resultFinder.TryGetResultRevision(itemId, out revInfo))
                return;

            // Finder entries for nodes that cannot take the new revision are dropped, so later
            // readers of the finder don't see them.
            if (!CanUpdateRevision(chg))
            {
                resultFinder.RemoveResultRevision(itemId);
                return;
            }

            if (chg.MovedDst)
            {
                movedWithParentCache.GetSource(
                    chg.RevInfo.ItemId).Node.UpdateRevisionInfo(revInfo);
            }

            chg.UpdateRevisionInfo(revInfo);

            if (!chg.CheckedOut)
                return;

            // e.g. a revision with Id 120 on branch 3 becomes Id -1, Changeset -1, ParentId 120,
            // BranchId 3, keeping the item checked out on top of the new revision.
            resultFinder.UpdateResultRevision(
                itemId,
                CheckoutRevision(revInfo, revInfo.BranchId));
        }

        /// <summary>
        /// Unchanged nodes always accept the result; moved destinations only when not also
        /// replaced; any other change blocks it.
        /// </summary>
        static bool CanUpdateRevision(T chg)
        {
            if (chg.Normal)
                return true;

            if (!chg.MovedDst)
                return false;

            return !chg.Replaced;
        }

        static RevisionInfo CheckoutRevision(
            RevisionInfo revInfo, long coBrId)
        {
            RevisionInfo result = RevisionInfoCloner.CloneRevision(revInfo);
            result.Id = -1;
            result.Changeset = -1;
            result.ParentId = revInfo.Id;
            result.BranchId = coBrId;
            return result;
        }
    }
}
