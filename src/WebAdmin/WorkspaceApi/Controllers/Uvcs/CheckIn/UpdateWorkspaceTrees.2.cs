/*
 * Brings a cloud workspace's stored changed tree and workspace tree up to date after a check-in or
 * after directories were reused from head. Both entry points build a result finder: from the
 * check-in result and head changed tree, or only from the reused directories. UpdateTrees then
 * applies that finder. The changed tree is cleaned or purged and set to null when nothing is left,
 * otherwise updated in place. The workspace tree gets each node's resulting revision and
 * filesystem protection. Xlinks are rejected, and no file is kept checked out during cleaning.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.CheckIn
{
    internal static class UpdateWorkspaceTrees
    {
        internal static void UpdateFromCheckinResult(
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            TreeNode ciResultTree,
            ChangedNode headChangedTree,
            MountAddedDirsLoadedFromHead reusedDirs,
            IChangesFinder localChgFinder)
        {
            // The finder is built without added-node translation; TranslateAddedNodes then maps
            // added nodes using paths resolved from the head changed tree rooted at "/".
            IResultFinder resultFinder = CheckinResultFinderBuilder<ChangedNode>
                .BuildFinderWithoutAddedTranslation(
                    MountPointId.WORKSPACE_ROOT,
                    null,
                    ciResultTree,
                    headChangedTree,
                    new SolveXlink(),
                    localChgFinder,
                    reusedDirs.GetReusedHeadItemIds());

            CheckinResultFinderBuilder<ChangedNode>.TranslateAddedNodes(
                ciResultTree,
                headChangedTree,
                resultFinder,
                new SolveNodeCmPath(headChangedTree));

            // Reused directories go into the finder before the trees are updated, so their items
            // get result revisions too.
            reusedDirs.UpdateResultFinderWithReusedItems(resultFinder);

            UpdateTrees(uvcsConnection, localChgFinder, resultFinder);
        }

        internal static void UpdateFromReusedDirs(
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            MountAddedDirsLoadedFromHead reusedDirs,
            IChangesFinder localChgFinder)
        {
            ResultFinder resultFinder = new ResultFinder();

            reusedDirs.UpdateResultFinderWithReusedItems(resultFinder);

            UpdateTrees(uvcsConnection, localChgFinder, resultFinder);
        }

        internal static void UpdateTrees(
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            IChangesFinder localChgFinder,
            IResultFinder resultFinder)
        {
            // The stored changed tree is replaced by the return value, so it becomes null once all
            // changes are handled.
            uvcsConnection.Metadata.ChangedTree = UpdateChangedTree(
                uvcsConnection.Metadata.ChangedTree, localChgFinder, resultFinder);

            UpdateWorkspaceTree(
                uvcsConnection.Metadata.WorkspaceTree, resultFinder);
        }

        /// <summary>
        /// Breadth-first walk over every node, the root included; unlike the changed-tree walks,
        /// nothing is skipped.
        /// </summary>
        static void UpdateWorkspaceTree(
            TreeNode wkTree,
            IResultFinder resultFinder)
        {
            Queue<TreeNode> dirsQ = new Queue<TreeNode>();

            UpdateWorkspaceTreeNode(wkTree, resultFinder);

            if (!wkTree.HasChildren)
                return;

            dirsQ.Enqueue(wkTree);

            while (dirsQ.Count > 0)
            {
                TreeNode dir = dirsQ.Dequeue();

                foreach (TreeNode childNode in dir.Children)
                {
                    UpdateWorkspaceTreeNode(childNode, resultFinder);

                    if (childNode.HasChildren)
                        dirsQ.Enqueue(childNode);
                }
            }
        }

        static void UpdateWorkspaceTreeNode(TreeNode node, IResultFinder resultFinder)
        {
            // The revision is replaced first, so the protection lookup below uses the item id of
            // the resulting revision.
            if (resultFinder.TryGetResultRevision(
                    node.RevInfo.ItemId,
                    out RevisionInfo revInfo))
            {
                node.RevInfo = revInfo;
            }

            if (!resultFinder.TryGetResultFsProtection(
                    node.RevInfo.ItemId,
                    out int fsProtection))
            {
                return;
            }

            node.ItemFSProtection = fsProtection;
        }

        static WorkspaceTreeChangedNode UpdateChangedTree(
            WorkspaceTreeChangedNode mountChgTree,
            IChangesFinder changesFinder,
            IResultFinder resultFinder)
        {
            if (mountChgTree == null)
                return null;

            // Built before cleaning, so the cache reflects the moves present in the tree as it was
            // before.
            MovedNodesWithParentCache<WorkspaceTreeChangedNode> movedNodeCache =
                MovedNodesWithParentCache<WorkspaceTreeChangedNode>.Build(mountChgTree);

            bool changedTreeHandled = ChangesCleaner<WorkspaceTreeChangedNode>.CleanChanges(
                MountPointId.WORKSPACE_ROOT,
                mountChgTree,
                changesFinder,
                new CleanChangedLocksUpdater(),
                resultFinder,
                movedNodeCache);

            // Purging is tried only when cleaning did not handle the tree; if either succeeds, the
            // tree is dropped.
            if (!changedTreeHandled)
            {
                changedTreeHandled = ChangedTreePurger.PurgeTree(
                    mountChgTree, resultFinder);
            }

            if (changedTreeHandled)
                return null;

            ChangedTreeUpdater<WorkspaceTreeChangedNode>.UpdateChgTree(
                mountChgTree,
                resultFinder,
                movedNodeCache);

            return mountChgTree;
        }

        /// <summary>
        /// Every xlink lookup throws NotSupportedException, so any check-in result holding an xlink
        /// aborts the update.
        /// </summary>
        class SolveXlink :
            CheckinResultFinderBuilder<ChangedNode>.ISolveXlink
        {
            Xlink CheckinResultFinderBuilder<ChangedNode>.ISolveXlink.GetXlink(
                Xlink xlink,
                RepositorySpec parentRepSpec)
            {
                throw new NotSupportedException(
                    "Xlinks are not currently supported for cloud workspaces.");
            }
        }

        /// <summary>
        /// Paths are resolved from "/" so the head changed tree's root maps to "/".
        /// </summary>
        class SolveNodeCmPath :
            CheckinResultFinderBuilder<ChangedNode>.ISolveNodeCmPath
        {
            internal SolveNodeCmPath(ChangedNode tree)
            {
                mSolveCmPath = new SolveCmPath("/", tree);
            }

            string CheckinResultFinderBuilder<ChangedNode>.ISolveNodeCmPath.GetCmPath(
                ChangedNode node)
            {
                return mSolveCmPath.GetCmPath(node);
            }

            SolveCmPath mSolveCmPath;
        }

        /// <summary>
        /// Returns false for every node, so cleaning keeps no file checked out.
        /// </summary>
        class CleanChangedLocksUpdater :
            ChangesCleaner<WorkspaceTreeChangedNode>.ICheckinLocksUpdater
        {
            bool ChangesCleaner<WorkspaceTreeChangedNode>.ICheckinLocksUpdater
                .KeepFileCheckedOut(WorkspaceTreeChangedNode chg)
            {
                return false;
            }
        }
    }
}
