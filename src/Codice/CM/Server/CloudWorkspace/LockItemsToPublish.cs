/*
 * Places locks in a target repository on the checked-out files of a changed tree that the target's
 * lock rule covers, and later releases or undoes them. Lock returns an empty array when there is
 * no usable rule or the publish branch is excluded. Otherwise it walks the tree, builds
 * slash-joined paths, and locks the files that pass the filter. The returned array is what Release
 * and Undo take, together with the same target repository, branch id and connection id.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.CloudWorkspace
{
    internal static class LockItemsToPublish
    {
        /// <summary>
        /// Returns the exact array sent to LockExtendedItems, or the shared empty array when
        /// nothing is locked. Errors from the lock call propagate.
        /// </summary>
        internal static ExtendedLockRepItem[] Lock(
            uint orgId,
            Common.RepId repId,
            Common.RepId targetRepId,
            Common.BranchInfo publishBranch,
            Guid connectionId,
            Common.Tree.ChangedNode changedTree,
            Guid trId, Common.SEID user, string clientMachine)
        {
            LockRule lockRule = GetLockRule(
                orgId, targetRepId, publishBranch,
                trId, user, clientMachine);

            if (lockRule == null)
                return EMPTY_LOCKED_ITEMS;

            List<ExtendedLockRepItem> itemsToLock = GetItemsToLock(
                changedTree, new Common.Lock.LockedFilesFilter(lockRule.Rules));

            if (itemsToLock.Count == 0)
                return EMPTY_LOCKED_ITEMS;

            ExtendedLockRepItem[] lockedItems = itemsToLock.ToArray();

            // The lock source is named after the source repository repId, while the locks
            // themselves are placed in targetRepId.
            GetItemHandler().LockExtendedItems(
                orgId,
                targetRepId,
                new ExtendedLockRepSource
                {
                    WorkspaceName = GetRepositoryName(orgId, repId),
                    WorkspaceGuid = connectionId,
                    BranchId = publishBranch.Id,
                    LockItems = lockedItems
                },
                LockOptions.None,
                trId, user, clientMachine);

            return lockedItems;
        }

        /// <summary>
        /// Releases with the Checkin type only those locked items whose item id shows up as a leaf
        /// of ciResultTree. Each release is built from that leaf's RevInfo.
        /// </summary>
        internal static void Release(
            uint orgId,
            Common.RepId targetRepId,
            Common.BranchInfo publishBranch,
            Guid connectionId,
            ExtendedLockRepItem[] lockedItems,
            Common.Tree.TreeNode ciResultTree,
            Guid trId, Common.SEID user, string clientMachine)
        {
            if (lockedItems.Length == 0)
                return;

            LockRepItem[] itemsToRelease = GetItemsToRelease(lockedItems, ciResultTree);

            if (itemsToRelease.Length == 0)
                return;

            GetItemHandler().EditLockedItems(
                orgId,
                targetRepId,
                publishBranch.Id,
                itemsToRelease,
                connectionId,
                EditLockType.Checkin,
                trId, user, clientMachine);
        }

        /// <summary>
        /// Releases every locked item with the Undo type, using the stored item id and path,
        /// whatever was checked in.
        /// </summary>
        internal static void Undo(
            uint orgId,
            Common.RepId targetRepId,
            Common.BranchInfo publishBranch,
            Guid connectionId,
            ExtendedLockRepItem[] lockedItems,
            Guid trId, Common.SEID user, string clientMachine)
        {
            if (lockedItems.Length == 0)
                return;

            LockRepItem[] itemsToRelease = new LockRepItem[lockedItems.Length];
            for (int i = 0; i < lockedItems.Length; i++)
            {
                itemsToRelease[i] = new LockRepItem(lockedItems[i].ItemId, lockedItems[i].CmPath);
            }

            GetItemHandler().EditLockedItems(
                orgId,
                targetRepId,
                publishBranch.Id,
                itemsToRelease,
                connectionId,
                EditLockType.Undo,
                trId, user, clientMachine);
        }

        /// <summary>
        /// Walks the tree depth-first with a stack. Nodes with children are only descended into.
        /// Leaves are matched by RevInfo.ItemId against the locked items. A null or childless tree
        /// gives an empty array.
        /// </summary>
        static LockRepItem[] GetItemsToRelease(
            ExtendedLockRepItem[] lockedItems, Common.Tree.TreeNode ciResultTree)
        {
            List<LockRepItem> releaseItems = new List<LockRepItem>();

            if (ciResultTree == null || !ciResultTree.HasChildren)
                return releaseItems.ToArray();

            Dictionary<long, string> pathByItemId = new Dictionary<long, string>();

            for (int i = 0; i < lockedItems.Length; i++)
            {
                // The indexer is used instead of Add, so a repeated ItemId keeps the last path
                // instead of throwing.
                pathByItemId[lockedItems[i].ItemId] = lockedItems[i].CmPath;
            }

            Stack<Common.Tree.TreeNode> nodesToCheck = new Stack<Common.Tree.TreeNode>();
            nodesToCheck.Push(ciResultTree);

            while (nodesToCheck.Count > 0)
            {
                Common.Tree.TreeNode currentNode = nodesToCheck.Pop();

                foreach (Common.Tree.TreeNode nodeChild in currentNode.Children)
                {
                    if (nodeChild.HasChildren)
                    {
                        nodesToCheck.Push(nodeChild);
                        continue;
                    }

                    if (nodeChild.RevInfo != null
                        && pathByItemId.TryGetValue(
                            nodeChild.RevInfo.ItemId, out string cmFilePath))
                    {
                        releaseItems.Add(new LockRepItem(nodeChild.RevInfo, cmFilePath));
                    }
                }
            }

            return releaseItems.ToArray();
        }

        /// <summary>
        /// The rule is read by the target repository's name. Null stands for "nothing to lock":
        /// there is no rule, the rule has no rules, or the publish branch is excluded.
        /// </summary>
        static LockRule GetLockRule(
            uint orgId,
            Common.RepId targetRepId,
            Common.BranchInfo publishBranch, Guid trId,
            Common.SEID user, string clientMachine)
        {
            LockRule lockRule = GetItemHandler().GetLockRule(
                orgId, GetRepositoryName(orgId, targetRepId),
                trId, user, clientMachine);

            if (lockRule == null || lockRule.Rules == null || lockRule.Rules.Length == 0)
                return null;

            if (Common.Lock.LockExcludeBranches.IsExcludedBranch(publishBranch, lockRule))
                return null;

            return lockRule;
        }

        /// <summary>
        /// Walks the tree breadth-first and carries each node's path. The root key is empty, so a
        /// child "src" becomes "/src" and its child "a.c" becomes "/src/a.c". Deleted and
        /// moved-source nodes are skipped with their whole subtrees.
        /// </summary>
        static List<ExtendedLockRepItem> GetItemsToLock(
            Common.Tree.ChangedNode changedTree,
            Common.Lock.LockedFilesFilter lockFilter)
        {
            List<ExtendedLockRepItem> items = new List<ExtendedLockRepItem>();

            if (!changedTree.HasChildren)
                return items;

            Queue<KeyValuePair<string, Common.Tree.ChangedNode>> nodesToCheck =
                new Queue<KeyValuePair<string, Common.Tree.ChangedNode>>();

            nodesToCheck.Enqueue(new KeyValuePair<string, Common.Tree.ChangedNode>(
                string.Empty, changedTree));

            while (nodesToCheck.Count > 0)
            {
                KeyValuePair<string, Common.Tree.ChangedNode> currentNode =
                    nodesToCheck.Dequeue();

                foreach (Common.Tree.TreeNode nodeChild in
                         currentNode.Value.Children)
                {
                    Common.Tree.ChangedNode changedNode = nodeChild as Common.Tree.ChangedNode;
                    if (changedNode == null)
                        continue;

                    if (changedNode.Deleted || changedNode.MovedSrc)
                        continue;

                    string cmFilePath = currentNode.Key + "/" + changedNode.Name;
                    if (changedNode.HasChildren)
                    {
                        nodesToCheck.Enqueue(new KeyValuePair<string, Common.Tree.ChangedNode>(
                            cmFilePath, changedNode));
                        continue;
                    }

                    if (!IsCheckedOutFile(changedNode))
                        continue;

                    if (!lockFilter.IsLockable(cmFilePath))
                        continue;

                    // The item is locked at its current revision id, RevInfo.Id.
                    items.Add(new ExtendedLockRepItem(
                        changedNode.RevInfo.ItemId, changedNode.RevInfo.Id, -1, cmFilePath));
                }
            }

            return items;
        }

        /// <summary>
        /// Added files and directories are never locked, and neither are nodes without RevInfo. A
        /// directory with no children reaches this check and is excluded by its type.
        /// </summary>
        static bool IsCheckedOutFile(Common.Tree.ChangedNode node)
        {
            return node.CheckedOut
                && !node.Added
                && node.RevInfo != null
                && node.RevInfo.Type != Common.EnumRevisionType.enDirectory;
        }

        static string GetRepositoryName(uint orgId, Common.RepId repId)
        {
            return RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId).Name;
        }

        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                "ItemHandler");
        }

        /// <summary>
        /// The shared zero-length array returned on every no-lock path. Release and Undo return at
        /// once when given it.
        /// </summary>
        static readonly ExtendedLockRepItem[] EMPTY_LOCKED_ITEMS = new ExtendedLockRepItem[0];
    }
}
