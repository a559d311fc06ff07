/*
 * Finds checked-out file revisions in the changed tree and matches them against locks on the UVCS
 * server to build the lock items to undo or to move to checked-in revisions. Server locks are
 * listed once per call, limited to those whose holder branch is the checkout branch, and indexed
 * by holder revision id. A checked-out revision yields a lock item only when its Id matches one of
 * those holder revision ids. GetLocksToCheckIn also indexes the check-in result tree by item id,
 * so the new lock points at the checked-in revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    static class FindLocks
    {
        /// <summary>
        /// A path with no node in the changed tree adds nothing, because a null node is ignored
        /// below.
        /// </summary>
        internal static void FindCheckedOutFileRevisionsForPath(
            ReadOnlySpan<char> uvcsPath,
            WorkspaceTreeChangedNode changedTree,
            StringComparison nameComparison,
            List<RevisionInfo> coFileRevisions)
        {
            WorkspaceTreeChangedNode fileNode = FindChangedNode
                .FindNodeForPath(uvcsPath, changedTree, nameComparison);

            FindCheckedOutFileRevisionsForSubTree(fileNode, coFileRevisions);
        }

        internal static void FindCheckedOutFileRevisionsForSubTree(
            WorkspaceTreeChangedNode chgNode,
            List<RevisionInfo> coFileRevisions)
        {
            if (chgNode == null)
                return;

            // A leaf node is tested by itself and adds its replaced revision when it has one,
            // otherwise its own revision. A node with children is only walked and not tested
            // itself.
            if (!chgNode.HasChildren)
            {
                if (!IsCheckedOutFile(chgNode))
                    return;

                coFileRevisions.Add(chgNode.ReplacedRevInfo ?? chgNode.RevInfo);
                return;
            }

            // Breadth-first walk of the subtree. Children add their own RevInfo, not
            // ReplacedRevInfo.
            Queue<WorkspaceTreeChangedNode> nodesToVisit =
                new Queue<WorkspaceTreeChangedNode>();

            nodesToVisit.Enqueue(chgNode);

            while (nodesToVisit.Count > 0)
            {
                WorkspaceTreeChangedNode nodeToVisit = nodesToVisit.Dequeue();

                foreach (WorkspaceTreeChangedNode childNode in nodeToVisit.Children)
                {
                    // Deleted and moved-source children are skipped along with everything under
                    // them.
                    if (childNode.Deleted || childNode.MovedSrc)
                        continue;

                    // A checked-out file is recorded and not descended into.
                    if (IsCheckedOutFile(childNode))
                    {
                        coFileRevisions.Add(childNode.RevInfo);
                        continue;
                    }

                    if (childNode.HasChildren)
                        nodesToVisit.Enqueue(childNode);
                }
            }
        }

        // Undo removes the lock, whatever the lock exactly is (a checkin lock for removed
        // or replaced items, a checkout lock for new objects or a move lock for moved path)
        internal static List<LockRepItem> GetLocksToUndo(
            string server,
            RepId repId,
            List<RevisionInfo> coFileRevisions,
            long coBrId)
        {
            // An empty input returns before the server is queried for locks.
            if (coFileRevisions.Count == 0)
                return new List<LockRepItem>(0);

            Dictionary<long, LockInfo> lockedRevisionsInCoBranch =
                GetCurrentLocksFoBranch(server, repId, coBrId);

            if (lockedRevisionsInCoBranch.Count == 0)
                return new List<LockRepItem>(0);

            List<LockRepItem> lockItemsToUndo = new List<LockRepItem>();

            foreach (RevisionInfo coRevInfo in coFileRevisions)
            {
                LockInfo lockInfo;

                // Revisions that the checkout branch holds no lock on are skipped.
                if (!lockedRevisionsInCoBranch.TryGetValue(coRevInfo.Id, out lockInfo))
                    continue;

                lockItemsToUndo.Add(new LockRepItem(coRevInfo, lockInfo.CmPath));
            }

            return lockItemsToUndo;
        }

        // CheckIn only switches the lock rev. id, and only if the co branch
        // holds a lock on the revision id that is changed
        internal static List<LockRepItem> GetLocksToCheckIn(
            string server,
            RepId repId,
            List<RevisionInfo> coFileRevisions,
            TreeNode ciResultTree,
            long coBrId)
        {
            // An empty input returns before the server is queried for locks.
            if (coFileRevisions.Count == 0)
                return new List<LockRepItem>(0);

            Dictionary<long, LockInfo> lockedRevisionsInCoBranch =
                GetCurrentLocksFoBranch(server, repId, coBrId);

            if (lockedRevisionsInCoBranch.Count == 0)
                return new List<LockRepItem>(0);

            // Maps each file item in the check-in result to its new revision id.
            Dictionary<long, long> indexedCiRevisionIdByItemId =
                GetIndexedCheckInRevisionIdByItemId(ciResultTree);

            List<LockRepItem> lockItemsToCheckIn = new List<LockRepItem>();

            foreach (RevisionInfo coRevInfo in coFileRevisions)
            {
                LockInfo lockInfo;
                long ciRevId;

                if (!lockedRevisionsInCoBranch.TryGetValue(coRevInfo.Id, out lockInfo))
                    continue;

                // Items missing from the check-in result keep their lock unchanged.
                if (!indexedCiRevisionIdByItemId.TryGetValue(
                        coRevInfo.ItemId,
                        out ciRevId))
                    continue;

                // The new item keeps the lock's CmPath but uses the checked-in revision. Example:
                // item 7 checked out at revision 40 with a lock held on revision 40, and item 7 at
                // revision 52 in the result, gives LockRepItem(7, 52, path).
                lockItemsToCheckIn.Add(new LockRepItem(
                    coRevInfo.ItemId, ciRevId, lockInfo.CmPath));
            }

            return lockItemsToCheckIn;
        }

        /// <summary>
        /// A result tree with no children gives an empty index.
        /// </summary>
        static Dictionary<long, long> GetIndexedCheckInRevisionIdByItemId(
            TreeNode ciResultTree)
        {
            if (!ciResultTree.HasChildren)
                return new Dictionary<long, long>(0);

            Dictionary<long, long> indexedRevisionIdByItemId = new Dictionary<long, long>();

            Queue<TreeNode> nodesToVisit = new Queue<TreeNode>();
            nodesToVisit.Enqueue(ciResultTree);

            while (nodesToVisit.Count > 0)
            {
                TreeNode nodeToVisit = nodesToVisit.Dequeue();

                foreach (TreeNode childNode in nodeToVisit.Children)
                {
                    // Nodes with children are queued and not indexed themselves. Only leaves are
                    // indexed.
                    if (childNode.HasChildren)
                    {
                        nodesToVisit.Enqueue(childNode);
                        continue;
                    }

                    // Leaf directories are skipped, so only files are indexed.
                    if (childNode.RevInfo.Type == EnumRevisionType.enDirectory)
                        continue;

                    // Dictionary.Add throws if the same item id appears at two leaves.
                    indexedRevisionIdByItemId.Add(
                        childNode.RevInfo.ItemId,
                        childNode.RevInfo.Id);
                }
            }

            return indexedRevisionIdByItemId;
        }

        static Dictionary<long, LockInfo> GetCurrentLocksFoBranch(
            string server, RepId repId, long coBrId)
        {
            List<LockInfo> locks = GetTargetHandler.GetLockHandler(server).ListLocks(
                repId, coBrId, ListLockOptions.OnlyLocked);

            // A null or empty lock list gives an empty index.
            if (locks == null || locks.Count == 0)
                return new Dictionary<long, LockInfo>(0);

            // Only locks held by the checkout branch are kept. ToDictionary throws if two of them
            // share a holder revision id.
            return locks.Where(l => l.HolderBranchId == coBrId)
                .ToDictionary(l => l.HolderRevisionId, l => l);
        }

        /// <summary>
        /// True only for nodes that are checked out, were not added, and are not directories.
        /// </summary>
        static bool IsCheckedOutFile(WorkspaceTreeChangedNode chgNode)
        {
            return chgNode.CheckedOut
                   && !chgNode.Added
                   && chgNode.RevInfo.Type != EnumRevisionType.enDirectory;
        }
    }
}
