using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Checkin;
using Codice.CM.Server.Settings;
using Codice.LogWrapper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Codice.CM.Server
{
    // This module populates an empty cloud workspace with a version controlled tree.
    //
    // The way of working of this module is:
    //   - Build a changed tree whose root is the root node of the main branch of the cloud workspace.
    //   - Iterate on the destined tree with BFS and add all nodes to the changed one as new nodes.
    //   - Request new unique repository object ids for all the files in the destined tree.
    //   - Save a mapping between the destined's VCS revision id and its respective new id.
    //   - Use the resulting tree to execute CheckIn() after setting checkinData for all nodes.
    internal static class PopulateCloudWorkspace
    {
        internal static void Populate(
            uint orgId,
            RepId repId,
            string targetServer, RepId targetRepId,
            TreeNode vcsTree,
            SEID author,
            Guid trId,
            SEID user, string clientMachine,
            IServerItemHandler itemHandler)
        {
            // A tree with no children leaves the workspace untouched: no ids are requested, no
            // mappings are saved and nothing is checked in.
            if (!vcsTree.HasChildren)
                return;

            var brInfo = DataQueryFactory.Get().GetBranchInfoFromGuid(
                orgId, repId, InternalGuids.MainBranch, trId);

            var selectorContent = itemHandler.GetLastChangesetTreeOnBranch(orgId, repId, brInfo.Id,
                "/", TreeOptions.None, trId, user, clientMachine);
            // The checkin below uses this changeset, the latest on the main branch, as its parent.
            var targetCSetNodeToInsertId = selectorContent.ChangesetId;

            // Create directory tree

            var fileNodes = new List<FileNodeEntry>();
            // Besides building the tree, this fills fileNodes with one entry per file, in BFS
            // order.
            var itemToInsert = BuildChangedTree(
                repId, brInfo.Id, selectorContent.Tree.RevInfo, vcsTree, fileNodes);

            // One id per file node. The loop below pairs ids and nodes by index, so both must keep
            // the order BuildChangedTree used.
            var newFileNodeIds = itemHandler.GetNewRepositoryIds(
                orgId, repId, fileNodes.Count, trId, user, clientMachine);

            // Checkin
            // CheckIn will use the rep obj info ids to decide if files are "new files" - missing ids in the DB

            var mappings = new List<WorkspaceUvcsBlobMapping>(fileNodes.Count);
            for (int it = 0; it < fileNodes.Count; ++it)
            {
                // Convert.ToInt32 throws OverflowException for an id outside int range, before any
                // mapping is saved.
                var newFileNodeId = Convert.ToInt32(newFileNodeIds[it]);
                var fileNode = fileNodes[it];
                fileNode.CheckinData.NewId = newFileNodeId;

                mappings.Add(new WorkspaceUvcsBlobMapping(newFileNodeId, (int)fileNode.VcsRevId));
            }
            // Mappings are stored before CheckIn runs. Each maps the new id that CheckIn will give
            // the file to its revision id in vcsTree.
            WorkspaceStoreFactory.Get().SaveWorkspaceUvcsBlobMappings(
                orgId, repId, targetServer, targetRepId, mappings);

            var ciSource = new CheckinSource();
            ciSource.parentCset = targetCSetNodeToInsertId;
            ciSource.comment = "Populated from UVCS connection.";

            CheckIn(orgId, repId, brInfo.Id, itemToInsert, ciSource,
                author, trId, user, clientMachine);
        }

        /// <summary>
        /// vcsTree's own root is not copied. Its descendants become new nodes under a root that
        /// keeps the main branch's existing root revision. Throws NotSupportedException at the
        /// first xlink, before any id is requested or anything is stored.
        /// </summary>
        static ChangedNode BuildChangedTree(
            RepId repId,
            long brId,
            RevisionInfo rootCloudWkRev,
            TreeNode vcsTree,
            List<FileNodeEntry> fileNodes)
        {
            // New root for MainBranch, with the rev info corresponding to the branch created by RepositoryCreation
            var changedRoot = new ChangedNode(string.Empty, rootCloudWkRev, TreeNodeStatus.Normal);
            changedRoot.CheckedOut = true;
            changedRoot.CheckinData = new CheckinItemData();
            changedRoot.CheckinData.Type = EnumRevisionType.enDirectory;
            changedRoot.CheckinData.ItemFSProtection = -1;

            // Created negative item Ids to make sure they don't conflict with existing item Ids,
            // which are positive
            int mItemIdCounter = -10;

            var nodesToProcess = new Queue<NodeToProcess>();
            // Queue order makes this a breadth-first walk, so parents are always added before
            // their children.
            nodesToProcess.Enqueue(new NodeToProcess(vcsTree, changedRoot));

            while (nodesToProcess.Count > 0)
            {
                var node = nodesToProcess.Dequeue();
                foreach (TreeNode child in node.Node.Children)
                {
                    if (XlinkTreeNode.IsXlinkNode(child))
                        throw new NotSupportedException("Xlinks are not currently supported " +
                            "for cloud workspaces.");

                    var type = child.RevInfo.Type;

                    // Temporary item ids count down from -10, so the first three nodes get -10,
                    // -11 and -12.
                    var node2Create = new ChangedNode(
                        child.Name,
                        CreateRevisionToAdd(repId, brId, mItemIdCounter--, type),
                        TreeNodeStatus.Added);
                    node2Create.CheckedOut = true;
                    node2Create.CheckinData = new CheckinItemData();
                    node2Create.CheckinData.Type = type;

                    // Only non-directories carry hash and size and receive a repository id.
                    if (type != EnumRevisionType.enDirectory)
                    {
                        node2Create.CheckinData.Hash = child.RevInfo.Hash;
                        node2Create.CheckinData.Size = child.RevInfo.Size;
                        fileNodes.Add(new FileNodeEntry(child.RevInfo.Id, node2Create.CheckinData));
                    }

                    node.ChangedNode.AddChildWithoutChecks(node2Create);
                    // Nodes without children are never queued.
                    if (child.HasChildren)
                        nodesToProcess.Enqueue(new NodeToProcess(child, node2Create));
                }
            }

            return changedRoot;
        }

        static void CheckIn(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            CheckinSource ciSource,
            SEID author,
            Guid trId, SEID user, string clientMachine)
        {
            long timeElapsed = System.Environment.TickCount;
            CheckinOperation.Run(
                orgId, repId, brId, changedTree, ciSource,
                CheckinOptions.None,
                false,
                false,
                author,
                trId, user,
                clientMachine,
                StoreOrganizationSettingsService.Get());

            // Elapsed time is used only for this log line.
            mLog.InfoFormat("The cloud workspace was populated in {0} ms",
                System.Environment.TickCount - timeElapsed);
        }

        /// <summary>
        /// Builds the revision for a node that is new in this checkin. Id, changeset and parent are
        /// -1 and owner is null; only branch, repository, type and the temporary item id are set.
        /// </summary>
        static RevisionInfo CreateRevisionToAdd(
            RepId repId,
            long brId,
            int itemId,
            EnumRevisionType type)
        {
            var result = new RevisionInfo();
            result.Id = -1;
            result.BranchId = brId;
            result.Changeset = -1;
            result.ItemId = itemId;
            result.Owner = null;
            result.ParentId = -1;
            result.Type = type;
            result.RepId = repId;
            return result;
        }

        /// <summary>
        /// Pairs a node of vcsTree with its copy in the changed tree, so its children can be
        /// attached to the copy.
        /// </summary>
        struct NodeToProcess
        {
            internal readonly TreeNode Node;
            internal readonly ChangedNode ChangedNode;

            internal NodeToProcess(TreeNode node, ChangedNode changed)
            {
                Node = node;
                ChangedNode = changed;
            }
        }

        /// <summary>
        /// Links a file's revision id in vcsTree to the checkin data that later receives its new
        /// id.
        /// </summary>
        struct FileNodeEntry
        {
            internal readonly long VcsRevId;
            internal readonly CheckinItemData CheckinData;

            internal FileNodeEntry(long vcsRevId, CheckinItemData checkinData)
            {
                VcsRevId = vcsRevId;
                CheckinData = checkinData;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("PopulateCloudWorkspace");
    }
}
