/*
 * Applies out-of-date items from a connected repository to a workspace. Structural differences
 * (added, deleted, moved) and content changes are applied to a cloned workspace tree and to the
 * connection's trees, then file conflicts are resolved by rebasing checkouts. TryUpdate builds a
 * fresh changed tree from the cloned workspace root, runs these steps, checks in that changed tree
 * through CheckInOutOfDate and, only if that succeeds, saves the connection metadata under the
 * given transaction id. The shared clonedWkNodes set lets every step reuse a clone instead of
 * cloning a node twice. The errorMessages list collects problems and also decides whether the
 * loaded changeset advances.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Update.Partial;
using Codice.CM.Common.Workspaces;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Update
{
    public static class UpdateOutOfDateItems
    {
        /// <summary>
        /// Returns false only when the check-in fails; with no changes and no conflicts it returns
        /// true and touches nothing.
        /// </summary>
        public static bool TryUpdate(
            uint orgId,
            RepId cloudWkRepId,
            BranchInfo wkBrInfo,
            TreeNode wkTree,
            OutOfDateItemsByMount outOfDateItems,
            List<GluonFileConflictWithResolution> fileConflictsWithResolution,
            int uvcsHeadCsetId,
            bool bIsFullUpdate,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            long uvcsCoBrId,
            StringComparison pathComparison,
            SEID user,
            Guid updateMetadataTrId,
            List<ErrorMessage> errorMessages)
        {
            if (!outOfDateItems.HasChanges() && fileConflictsWithResolution.Count == 0)
                return true;

            // As we apply moved and deleted items as several differences, a node can be
            // the source of several items. To avoid cloning the same node several times,
            // we save the ones already cloned in this collection
            HashSet<TreeNode> clonedWkNodes = new HashSet<TreeNode>(new ReferenceEqualityComparer<TreeNode>());

            // clone the vfs workspace node used to resolve paths, just like we did with chg node
            // to avoid updating it o non real changes
            wkTree = WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree.TreeOperations.GetClonedWorkspaceNode(wkTree, null, clonedWkNodes);

            // Starts as a childless Normal copy of the cloned root; the operations below add
            // change nodes to it, and this is the tree that gets checked in.
            WorkspaceTreeChangedNode wkChgTree = ConvertToWorkspaceTreeChangedNode.FromTreeNode(wkTree);
            ReadOnlySpan<char> uvcsRootPath = uvcsConnection.Path;

            // The connection's changed tree is created on demand from its workspace tree, so the
            // apply and conflict steps always receive a non-null root.
            if (uvcsConnection.Metadata.ChangedTree == null)
                uvcsConnection.Metadata.ChangedTree = ConvertToWorkspaceTreeChangedNode.FromTreeNode(
                    uvcsConnection.Metadata.WorkspaceTree);

            ApplyOutOfDateItems(
                cloudWkRepId,
                wkBrInfo,
                wkTree,
                outOfDateItems,
                uvcsConnection,
                uvcsCoBrId,
                pathComparison,
                user,
                errorMessages,
                clonedWkNodes,
                wkChgTree,
                uvcsRootPath);

            // Runs after ApplyOutOfDateItems on the same trees, so rebasing sees the structure and
            // content changes already applied.
            ResolveFileConflictsOnTrees(
                wkTree,
                wkChgTree,
                wkBrInfo.Id,
                fileConflictsWithResolution,
                uvcsRootPath,
                uvcsConnection.Metadata.WorkspaceTree,
                uvcsConnection.Metadata.ChangedTree,
                uvcsCoBrId,
                pathComparison,
                user,
                clonedWkNodes,
                errorMessages);

            // A changed tree left without children holds no changes, so it is stored as null,
            // matching the on-demand creation above.
            if (!uvcsConnection.Metadata.ChangedTree.HasChildren)
                uvcsConnection.Metadata.ChangedTree = null;

            // On a failed check-in the method returns before the metadata is saved, so nothing
            // changed in it here is persisted.
            if (!CheckInOutOfDate.TryRun(orgId, cloudWkRepId, wkBrInfo.Id, wkBrInfo.Changeset, wkChgTree, uvcsConnection.Metadata.Server, uvcsConnection.Metadata.RepositoryId, updateMetadataTrId, user))
                return false;

            // The loaded changeset moves to the head only for a full update that collected no
            // error messages.
            if (bIsFullUpdate &&
                errorMessages.Count == 0)
                uvcsConnection.Metadata.LoadedChangesetId = uvcsHeadCsetId;

            // Saved under updateMetadataTrId, the same id passed to the check-in.
            UpdateUvcsConnectionMetadata.WithTransactionId(
                orgId,
                cloudWkRepId,
                uvcsConnection.Id,
                uvcsConnection.Metadata,
                updateMetadataTrId,
                user);

            return true;
        }

        /// <summary>
        /// Orders the added, deleted and moved differences, applies them together with the content
        /// changes, and then, except for PartialFullUpdate workspaces, records newly added
        /// directories as fully checked.
        /// </summary>
        static void ApplyOutOfDateItems(
            RepId cloudWkRepId,
            BranchInfo wkBrInfo,
            TreeNode wkTree,
            OutOfDateItemsByMount outOfDateItems,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            long uvcsCoBrId,
            StringComparison pathComparison,
            SEID user,
            List<ErrorMessage> errorMessages,
            HashSet<TreeNode> clonedWkNodes,
            WorkspaceTreeChangedNode wkChgTree,
            ReadOnlySpan<char> uvcsRootPath)
        {
            if (!outOfDateItems.HasChanges())
                return;

            // Don't allow to fail a part due to not applied others
            // These moved/deleted parts can fail when the parent is deleted but not the whole subtree
            List<Difference> structureDiffsToApply = GetSortedOperations.Get(
                uvcsConnection.Path,
                outOfDateItems.Mount,
                outOfDateItems.Added,
                outOfDateItems.Deleted,
                outOfDateItems.Moved,
                new MergePathResolver(
                    new MountTreeNodeFinder(uvcsConnection.Metadata.WorkspaceTree, pathComparison)),
                new Codice.CM.Server.Merge.TreeDependenciesChecker(uvcsConnection.Metadata.WorkspaceTree),
                errorMessages);

            // Applies the ordered structural differences first, then the changed-content items, on
            // both the workspace and the connection trees.
            ApplyOutOfDateItemOnTrees(
                cloudWkRepId,
                wkTree,
                wkChgTree,
                wkBrInfo.Id,
                structureDiffsToApply,
                outOfDateItems.Changed,
                uvcsRootPath,
                uvcsConnection.Metadata.WorkspaceTree,
                uvcsConnection.Metadata.ChangedTree,
                uvcsCoBrId,
                pathComparison,
                user,
                clonedWkNodes,
                errorMessages);

            // PartialFullUpdate workspaces skip recording fully checked directories.
            if (uvcsConnection.Metadata.WorkspaceType == UvcsConnectionWorkspaceType.PartialFullUpdate)
                return;

            AddNewDirectoriesAsFullyCheckedDirectory(
                outOfDateItems.Added,
                uvcsConnection.Metadata.FullyCheckedDirectories);
        }

        /// <summary>
        /// Rebases each conflicted checkout with one node finder over the connection tree; only
        /// KeepDestination passes true, so every other resolution type is treated alike.
        /// </summary>
        static void ResolveFileConflictsOnTrees(
            TreeNode wkTree,
            WorkspaceTreeChangedNode wkChgTree,
            long wkBrId,
            List<GluonFileConflictWithResolution> fileConflictsWithResolution,
            ReadOnlySpan<char> uvcsRootPath,
            TreeNode uvcsTree,
            WorkspaceTreeChangedNode uvcsChgTree,
            long uvcsCoBrId,
            StringComparison pathComparison,
            SEID user,
            HashSet<TreeNode> clonedWkNodes,
            List<ErrorMessage> errorMessages)
        {
            if(fileConflictsWithResolution.Count == 0)
                return;

            MountTreeNodeFinder sourceTreeNodeFinder = new MountTreeNodeFinder(uvcsTree, pathComparison);

            foreach (GluonFileConflictWithResolution fileConflict in fileConflictsWithResolution)
            {
                ApplyOutOfDateOperation.RebaseCheckout(
                    uvcsRootPath,
                    fileConflict.FileConflict.CmPath,
                    fileConflict.FileConflict.Source,
                    fileConflict.Resolution == GluonFileConflictWithResolution.ResolutionType.KeepDestination,
                    wkTree,
                    wkChgTree,
                    uvcsTree,
                    uvcsChgTree,
                    pathComparison,
                    wkBrId,
                    uvcsCoBrId,
                    user,
                    sourceTreeNodeFinder,
                    clonedWkNodes,
                    errorMessages);
            }
        }

        /// <summary>
        /// A single finder, path resolver and added-id sequence serve every operation, so ids given
        /// to new items never repeat within one run. Structural differences are applied in list
        /// order, content updates follow, and both changed trees are cleaned only at the end.
        /// </summary>
        static void ApplyOutOfDateItemOnTrees(
            RepId cloudWkRepId,
            TreeNode wkTree,
            WorkspaceTreeChangedNode wkChgTree,
            long wkBrId,
            List<Difference> structureDiffsToApply,
            List<DiffChanged> changedDiffsToApply,
            ReadOnlySpan<char> uvcsRootPath,
            TreeNode uvcsTree,
            WorkspaceTreeChangedNode uvcsChgTree,
            long uvcsCoBrId,
            StringComparison pathComparison,
            SEID user,
            HashSet<TreeNode> clonedWkNodes,
            List<ErrorMessage> errorMessages)
        {
            MountTreeNodeFinder sourceTreeNodeFinder = new MountTreeNodeFinder(uvcsTree, pathComparison);
            MergePathResolver sourceMergePathResolver = new MergePathResolver(sourceTreeNodeFinder);
            // Built before any addition, so its first id lies below every negative id already in
            // wkChgTree and never above -10; for example, a lowest added id of -15 gives -16, then
            // -17.
            AddedItemIdSequence addedSequence = AddedItemIdSequence.Build(wkChgTree);

            foreach (Difference structureDiff in structureDiffsToApply)
            {
                // Only Added, Deleted and Moved are expected; any other status throws and aborts
                // the whole update.
                switch (structureDiff.Status)
                {
                    case Difference.DiffNodeStatus.Added:
                        ApplyOutOfDateOperation.Add(
                            uvcsRootPath,
                            structureDiff,
                            sourceMergePathResolver,
                            wkTree, 
                            wkChgTree, 
                            uvcsTree,
                            pathComparison,
                            cloudWkRepId,
                            wkBrId,
                            user,
                            addedSequence,
                            sourceTreeNodeFinder,
                            clonedWkNodes,
                            errorMessages);
                        break;
                    case Difference.DiffNodeStatus.Deleted:
                        ApplyOutOfDateOperation.Delete(
                            uvcsRootPath,
                            structureDiff,
                            sourceMergePathResolver,
                            wkTree,
                            wkChgTree,
                            uvcsTree,
                            pathComparison,
                            sourceTreeNodeFinder,
                            clonedWkNodes,
                            errorMessages);
                        break;
                    case Difference.DiffNodeStatus.Moved:
                        // The cast relies on every Moved difference being a DiffMoved.
                        ApplyOutOfDateOperation.Move(
                            uvcsRootPath,
                            (DiffMoved)structureDiff,
                            sourceMergePathResolver,
                            wkTree,
                            wkChgTree,
                            uvcsTree,
                            uvcsChgTree,
                            pathComparison,
                            sourceTreeNodeFinder,
                            clonedWkNodes,
                            errorMessages);
                        break;
                    default:
                        throw new Exception("Unexpected operation type");
                }
            }

            // Content updates share addedSequence with the additions above, so their new ids
            // continue the same countdown.
            foreach (DiffChanged update in changedDiffsToApply)
            {
                ApplyOutOfDateOperation.Update(
                    uvcsRootPath,
                    update,
                    sourceMergePathResolver,
                    wkTree,
                    wkChgTree,
                    uvcsTree,
                    uvcsChgTree,
                    pathComparison,
                    cloudWkRepId,
                    wkBrId,
                    uvcsCoBrId,
                    user,
                    addedSequence,
                    clonedWkNodes,
                    errorMessages);
            }

            ChangedTreeCleaner<WorkspaceTreeChangedNode>.CleanStructureNodes(wkChgTree);
            ChangedTreeCleaner<WorkspaceTreeChangedNode>.CleanStructureNodes(uvcsChgTree);
        }

        /// <summary>
        /// Registers each added directory that has revision info as fully checked under the
        /// workspace root mount, skipping entries already present; for example, adding directories
        /// with item ids 7 and 9 when 7 is already listed appends only 9.
        /// </summary>
        static void AddNewDirectoriesAsFullyCheckedDirectory(
            List<DiffChanged> added,
            List<FullyCheckedDirectory> fullyCheckedDirectories)
        {
            if (added.Count == 0)
                return;

            List<FullyCheckedDirectory> newDirs = new List<FullyCheckedDirectory>();

            foreach (DiffChanged addedDiff in added)
            {
                if (!addedDiff.IsDirectory)
                    continue;

                // An added directory without revision info has no item id to record.
                if (addedDiff.RevInfo == null)
                    continue;

                newDirs.Add(new FullyCheckedDirectory(MountPointId.WORKSPACE_ROOT, addedDiff.RevInfo.ItemId));
            }

            if (newDirs.Count == 0)
                return;

            // The set gives constant-time duplicate checks and also catches repeats within
            // newDirs, since each accepted entry is added to it.
            HashSet<FullyCheckedDirectory> fullyCheckedDirectoriesHash = new HashSet<FullyCheckedDirectory>(
                fullyCheckedDirectories,
                new FullyCheckedDirectoryEqualityComparer());

            foreach (FullyCheckedDirectory newDir in newDirs)
            {
                if (!fullyCheckedDirectoriesHash.Add(newDir))
                    continue;

                fullyCheckedDirectories.Add(newDir);
            }
        }
    }
}
