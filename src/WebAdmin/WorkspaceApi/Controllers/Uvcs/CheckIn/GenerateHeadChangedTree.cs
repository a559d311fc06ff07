/*
 * Rebases the local changes of a cloud workspace onto the Uvcs head changeset and returns the
 * resulting head changed tree. Try loads the head tree and computes check-in differences for the
 * workspace root mount with no xlinks. It then lets HeadChangedTreeGenerator build the tree.
 * Check-in data already set on local nodes is copied onto the new tree by item id.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using WebAdmin.Controllers;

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
            TreeNode uvcsTree = GetUvcsTree.FromChangesetId(server, repId, headCsetId);

            RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                GetUvcsRepositoryName.Get(server, repId), server);

            MountPointWithPath mount = MountPointWithPath.BuildWorkspaceRootMountPoint(repSpec);

            // Differences come from the local changed tree alone; the xlink dictionary passed in
            // is empty.
            var checkinDifferences = CheckinDifferencesBuilder.BuildDifferences<WorkspaceTreeChangedNode, Xlink>(
                mount,
                chgTree,
                new System.Collections.Generic.Dictionary<MountPointId, Xlink>(),
                new ConfirmedMounts());

            // A false result means no head tree could be generated and is passed on to the caller;
            // a true result with a null tree means nothing differs from head.
            if (!HeadChangedTreeGenerator.TryGenerateHeadChangedTree<WorkspaceTreeChangedNode>(
                uvcsTree,
                checkinDifferences,
                reusedDirs,
                true,
                new IgnoredChanges(),
                false,
                null,
                localChgFinder,
                nameComparison,
                out headChgTree))
            {
                return false;
            }

            if (headChgTree == null)
            {
                // Everything up-to-date
                return true;
            }

            UpdateCheckInDataForTree(headChgTree, localChgFinder);
            return true;
        }

        /// <summary>
        /// Visits the root and then every descendant breadth-first, skipping deleted and
        /// moved-source nodes together with their subtrees.
        /// </summary>
        static void UpdateCheckInDataForTree(
            WorkspaceTreeChangedNode tree,
            IChangesFinder localChgFinder)
        {
            UpdateCheckInDataForNode(tree, localChgFinder);

            if (!tree.HasChildren)
            {
                return;
            }

            var dirNodes = new System.Collections.Generic.Queue<WorkspaceTreeChangedNode>();
            dirNodes.Enqueue(tree);

            while (dirNodes.Count > 0)
            {
                var dirNode = dirNodes.Dequeue();

                foreach (WorkspaceTreeChangedNode childNode in dirNode.Children)
                {
                    if (childNode.Deleted || childNode.MovedSrc)
                    {
                        continue;
                    }

                    UpdateCheckInDataForNode(childNode, localChgFinder);

                    if (childNode.HasChildren)
                    {
                        dirNodes.Enqueue(childNode);
                    }
                }
            }
        }

        /// <summary>
        /// Nodes the local finder has no data for keep their existing CheckinData. The cast
        /// requires stored data to be CloudWorkspaceCheckinItemData, and any other type throws
        /// InvalidCastException.
        /// </summary>
        static void UpdateCheckInDataForNode(
            WorkspaceTreeChangedNode node,
            IChangesFinder localChgFinder)
        {
            CloudWorkspaceCheckinItemData ciData = (CloudWorkspaceCheckinItemData)
                localChgFinder.GetCiData(MountPointId.WORKSPACE_ROOT, node.ItemId);

            if (ciData == null)
            {
                return;
            }

            node.CheckinData = ciData;
        }
    }
}
