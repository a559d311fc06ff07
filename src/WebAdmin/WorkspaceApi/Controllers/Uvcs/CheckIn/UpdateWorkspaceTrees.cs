/*
 * Applies a check-in result to a cloud workspace's stored trees. A result finder, built from the
 * check-in result and the head changed tree or only from reused head directories, tells which
 * revision and file protection each item now has. UpdateTrees then cleans or drops the changed
 * tree and replaces matching revisions and protections throughout the workspace tree.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using IResultFinder = Codice.CM.Common.Checkin.Partial.IResultFinder;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.CheckIn
{
    internal static class UpdateWorkspaceTrees
    {
        /// <summary>
        /// Builds the finder without added-item translation, translates added nodes separately
        /// through their paths, and adds reused directory items. The finder has to be complete
        /// before UpdateTrees reads it.
        /// </summary>
        internal static void UpdateFromCheckinResult(
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            TreeNode ciResultTree,
            ChangedNode headChangedTree,
            MountAddedDirsLoadedFromHead reusedDirs,
            IChangesFinder localChgFinder)
        {
            IResultFinder resultFinder = CheckinResultFinderBuilder<ChangedNode>.BuildFinderWithoutAddedTranslation(
                MountPointId.WORKSPACE_ROOT,
                null,
                ciResultTree,
                headChangedTree,
                new SolveXlink(),
                localChgFinder,
                reusedDirs.GetReusedHeadItemIds());

            // When doing a mkdir from a cloud workspace, 
            // codice_newitemid and codice_newrevid attributes are not populated 
            // in the Uvcs server, so UpdateTranslationsAndItemIds can't update the local changes tree
            CheckinResultFinderBuilder<ChangedNode>.TranslateAddedNodes(
                ciResultTree, headChangedTree, resultFinder, new SolveNodeCmPath(headChangedTree));

            reusedDirs.UpdateResultFinderWithReusedItems(resultFinder);

            UpdateTrees(uvcsConnection, localChgFinder, resultFinder);
        }

        /// <summary>
        /// Needs no check-in result tree: only reused head directories feed a new, otherwise empty
        /// finder.
        /// </summary>
        internal static void UpdateFromReusedDirs(
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            MountAddedDirsLoadedFromHead reusedDirs,
            IChangesFinder localChgFinder)
        {
            var resultFinder = new ResultFinder();

            reusedDirs.UpdateResultFinderWithReusedItems(resultFinder);

            UpdateTrees(uvcsConnection, localChgFinder, resultFinder);
        }

        internal static void UpdateTrees(
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            IChangesFinder localChgFinder,
            IResultFinder resultFinder)
        {
            // ChangedTree is replaced by the return value, which is null when the changed tree is
            // dropped.
            uvcsConnection.Metadata.ChangedTree = UpdateChangedTree(
                uvcsConnection.Metadata.ChangedTree, localChgFinder, resultFinder);
            
            UpdateWorkspaceTree(uvcsConnection.Metadata.WorkspaceTree, resultFinder);
        }

        /// <summary>
        /// Visits every node, root first and then breadth-first, with no nodes skipped.
        /// </summary>
        static void UpdateWorkspaceTree(
            TreeNode wkTree,
            IResultFinder resultFinder)
        {
            var dirNodes = new Queue<TreeNode>();

            UpdateWorkspaceTreeNode(wkTree, resultFinder);

            if (!wkTree.HasChildren)
            {
                return;
            }

            dirNodes.Enqueue(wkTree);

            while (dirNodes.Count > 0)
            {
                TreeNode dirNode = dirNodes.Dequeue();

                foreach (TreeNode childNode in dirNode.Children)
                {
                    UpdateWorkspaceTreeNode(childNode, resultFinder);

                    if (childNode.HasChildren)
                    {
                        dirNodes.Enqueue(childNode);
                    }
                }
            }
        }

        static void UpdateWorkspaceTreeNode(
            TreeNode node,
            IResultFinder resultFinder)
        {
            RevisionInfo rev;
            // Protection is looked up with the item id of the revision now on the node, which is
            // the result revision's when one was just assigned.
            if (resultFinder.TryGetResultRevision(node.RevInfo.ItemId, out rev))
            {
                node.RevInfo = rev;
            }

            int itemFsProtection;
            if (!resultFinder.TryGetResultFsProtection(node.RevInfo.ItemId, out itemFsProtection))
            {
                return;
            }

            node.ItemFSProtection = itemFsProtection;
        }

        /// <summary>
        /// A null tree stays null. If the cleaner returns true, or else the purger does, the tree
        /// is dropped and null returned. Otherwise the tree is updated in place with the results
        /// and kept.
        /// </summary>
        static WorkspaceTreeChangedNode UpdateChangedTree(
            WorkspaceTreeChangedNode mountChgTree,
            IChangesFinder changesFinder,
            IResultFinder resultFinder)
        {
            if (mountChgTree == null)
            {
                return null;
            }

            // Built once from the tree before cleaning and shared by the cleaner and the final
            // update.
            MovedNodesWithParentCache<WorkspaceTreeChangedNode> movedNodes =
                MovedNodesWithParentCache<WorkspaceTreeChangedNode>.Build(mountChgTree);

            bool wasItemCheckedInOrLocked = ChangesCleaner<WorkspaceTreeChangedNode>.CleanChanges(
                MountPointId.WORKSPACE_ROOT,
                mountChgTree,
                changesFinder,
                new CleanChangedLocksUpdater(),
                resultFinder,
                movedNodes);

            if (!wasItemCheckedInOrLocked)
            {
                wasItemCheckedInOrLocked = ChangedTreePurger.PurgeTree(mountChgTree, resultFinder);
            }

            if (wasItemCheckedInOrLocked)
            {
                return null;
            }

            ChangedTreeUpdater<WorkspaceTreeChangedNode>.UpdateChgTree(
                mountChgTree, resultFinder, movedNodes);

            return mountChgTree;
        }

        /// <summary>
        /// Any xlink lookup throws NotSupportedException, so a check-in result that needs an xlink
        /// resolved fails.
        /// </summary>
        class SolveXlink : CheckinResultFinderBuilder<ChangedNode>.ISolveXlink
        {
            Xlink CheckinResultFinderBuilder<ChangedNode>.ISolveXlink.GetXlink(
                Xlink xlink, RepositorySpec parentRepSpec)
            {
                throw new System.NotSupportedException(
                    "Xlinks are not currently supported for cloud workspaces.");
            }
        }

        /// <summary>
        /// Resolves paths of head changed tree nodes with SolveCmPath rooted at "/";
        /// TranslateAddedNodes receives it as its path source.
        /// </summary>
        class SolveNodeCmPath : CheckinResultFinderBuilder<ChangedNode>.ISolveNodeCmPath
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
        /// Always answers false, so cleaning never keeps a file checked out because of lock state.
        /// </summary>
        class CleanChangedLocksUpdater : ChangesCleaner<WorkspaceTreeChangedNode>.ICheckinLocksUpdater
        {
            bool ChangesCleaner<WorkspaceTreeChangedNode>.ICheckinLocksUpdater.KeepFileCheckedOut(WorkspaceTreeChangedNode chg)
            {
                // A cloud wk doesn't have any lock info to check
                return false;
            }
        }
    }
}
