/*
 * Rebases a cloud workspace's changed tree onto the head changeset of the linked repository. Try
 * loads the repository tree at that changeset and builds a differences index for the changes at
 * the workspace root, with no xlinks or mounts. It then asks the head-changed-tree generator for a
 * new tree. If one comes back, every live node's check-in data is replaced with what the local
 * changes finder holds for its item id.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.CheckIn
{
    internal static class GenerateHeadChangedTree
    {
        internal static bool Try(
            string server,
            RepId repId,
            long headCsetId,
            WorkspaceTreeChangedNode chgTree,
            AddedDirsLoadedFromHead reusedDirs,
            CheckinChangesFinder<WorkspaceTreeChangedNode> localChgFinder,
            StringComparison nameComparison,
            out WorkspaceTreeChangedNode headChgTree)
        {
            TreeNode uvcsTree = GetUvcsTree.FromChangesetId(
                server, repId, headCsetId);

            CheckinDifferencesTree diffIndex = CheckinDifferencesBuilder
                .BuildDifferences(
                    MountPointWithPath.BuildWorkspaceRootMountPoint(
                        RepositorySpec.BuildFromNameAndResolvedServer(
                            GetUvcsRepositoryName.Get(server, repId), server)),
                    chgTree,
                    new Dictionary<MountPointId, Xlink>(0),
                    new ConfirmedMounts());

            if (!HeadChangedTreeGenerator.TryGenerateHeadChangedTree(
                    uvcsTree,
                    diffIndex,
                    reusedDirs,
                    true, // discardMoveToOldLocation
                    new IgnoredChanges(),
                    false, // applyIgnoreRules
                    null, // ignoreFileReader
                    localChgFinder,
                    nameComparison,
                    out headChgTree))
            {
                // False means the generator could not produce a tree; headChgTree must not be used
                // then.
                return false; // couldn't load the directories to be changed
            }

            // True with a null tree: the existing changes stay valid and there is nothing to
            // rebase.
            if (headChgTree == null)
                return true; // it's a retry, changes have become valid

            UpdateCheckInDataForTree(headChgTree, localChgFinder);
            return true;
        }

        /// <summary>
        /// Breadth-first walk that includes the root, skipping deleted nodes and move sources and
        /// therefore their subtrees.
        /// </summary>
        static void UpdateCheckInDataForTree(
            WorkspaceTreeChangedNode tree,
            IChangesFinder localChgFinder)
        {
            UpdateCheckInDataForNode(tree, localChgFinder);

            if (!tree.HasChildren)
                return;

            Queue<WorkspaceTreeChangedNode> dirsQ =
                new Queue<WorkspaceTreeChangedNode>();
            dirsQ.Enqueue(tree);

            while (dirsQ.Count > 0)
            {
                WorkspaceTreeChangedNode dir = dirsQ.Dequeue();

                foreach (WorkspaceTreeChangedNode chgChild in dir.Children)
                {
                    if (chgChild.Deleted || chgChild.MovedSrc)
                        continue;

                    UpdateCheckInDataForNode(chgChild, localChgFinder);

                    if (chgChild.HasChildren)
                        dirsQ.Enqueue(chgChild);
                }
            }
        }

        /// <summary>
        /// A null lookup leaves the node's current data untouched. The direct cast throws if the
        /// finder returns check-in data of another type.
        /// </summary>
        static void UpdateCheckInDataForNode(
            WorkspaceTreeChangedNode node,
            IChangesFinder localChgFinder)
        {
            CloudWorkspaceCheckinItemData newCiData =
                (CloudWorkspaceCheckinItemData)localChgFinder.GetCiData(
                    MountPointId.WORKSPACE_ROOT,
                    node.ItemId);

            if (newCiData == null)
                return;

            node.CheckinData = newCiData;
        }
    }
}
