/*
 * Applies a workspace's local changes to the changed tree kept in a UVCS connection's metadata,
 * and can also lock or unlock the affected items on the UVCS server and save the metadata. The
 * three public entry points differ only in the flags they pass. In-memory mode skips every lock
 * call and every save. Skip mode records per-path failures in a caller-supplied list instead of
 * throwing. ApplyChanges sorts the changes into deleted, added and changed, makes sure a changed
 * tree exists, and then runs the delete, add and change phases in that order. Each phase mutates
 * Metadata.ChangedTree and Metadata.WorkspaceTree; when not in memory, each phase that has work
 * saves the metadata under the same transaction id and writes the returned id back to Metadata.Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Lock;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Interfaces;

using WebAdmin.WorkspaceApi.Controllers.Uvcs.Status;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    public static class ApplyLocalChanges
    {
        /// <summary>
        /// Passes Guid.Empty as the transaction id because in-memory mode never saves. No failure
        /// list is given and skip mode is off, so a checkout of a missing path throws.
        /// </summary>
        public static void ApplyInMemory(
            uint orgId,
            RepId cloudWkRepId,
            IEnumerable<ChangeInfo> localChanges,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            BranchInfo coBranch,
            StringComparison pathComparison,
            SEID user)
        {
            ApplyChanges(
                orgId, cloudWkRepId, localChanges, uvcsConnection,
                coBranch, pathComparison, user,
                Guid.Empty,
                true, false, null);
        }

        /// <summary>
        /// Saves metadata after each phase. A missing path throws CmException. All locks for
        /// changed files are requested in one batch after every checkout has been done.
        /// </summary>
        public static void Apply(
            uint orgId,
            RepId cloudWkRepId,
            IEnumerable<ChangeInfo> localChanges,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            BranchInfo coBranch,
            StringComparison pathComparison,
            SEID user,
            Guid updateMetadataTrId)
        {
            ApplyChanges(
                orgId, cloudWkRepId, localChanges, uvcsConnection,
                coBranch, pathComparison, user,
                updateMetadataTrId,
                false, false, null);
        }

        /// <summary>
        /// Locks each lockable file on its own, so one failed lock does not stop the rest.
        /// failedCheckouts must not be null: missing paths and lock failures are both appended to
        /// it as ErrorMessage entries.
        /// </summary>
        public static void ApplySkippingFailedCheckouts(
            uint orgId,
            RepId cloudWkRepId,
            IEnumerable<ChangeInfo> localChanges,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            BranchInfo coBranch,
            StringComparison pathComparison,
            SEID user,
            Guid updateMetadataTrId,
            List<ErrorMessage> failedCheckouts)
        {
            ApplyChanges(
                orgId, cloudWkRepId, localChanges, uvcsConnection,
                coBranch, pathComparison, user,
                updateMetadataTrId,
                false, true, failedCheckouts);
        }

        static void ApplyChanges(
            uint cloudOrgId,
            RepId cloudWkRepId,
            IEnumerable<ChangeInfo> localChanges,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            BranchInfo coBranch,
            StringComparison pathComparison,
            SEID user,
            Guid updateMetadataTrId,
            bool bTmpApplyInMemory,
            bool bSkipFailedCheckouts,
            List<ErrorMessage> failedCheckouts)
        {
            // With no changes the method returns before a changed tree is created, so the metadata
            // is left untouched.
            if (!localChanges.Any())
                return;

            List<ChangeInfo> addedChanges;
            List<ChangeInfo> deletedChanges;
            List<ChangeInfo> changedChanges;

            // Runs before any tree is touched, so an unsupported change type throws while both
            // trees are still unchanged.
            ClassifyLocalChanges(
                localChanges,
                out addedChanges,
                out deletedChanges,
                out changedChanges);

            // The changed tree is built from the workspace tree on first use because every phase
            // below reads and writes it.
            if (uvcsConnection.Metadata.ChangedTree == null)
                uvcsConnection.Metadata.ChangedTree =
                    ConvertToWorkspaceTreeChangedNode
                    .FromTreeNode(uvcsConnection.Metadata.WorkspaceTree);

            // Deletions run first, then additions, then modifications. Each phase returns at once
            // if its own list is empty.
            ApplyDeleted(
                cloudOrgId,
                deletedChanges.Select(d => d.Path).ToList(),
                cloudWkRepId,
                uvcsConnection,
                coBranch,
                user,
                pathComparison,
                updateMetadataTrId,
                bTmpApplyInMemory
            );

            ApplyAdded(
                cloudOrgId,
                addedChanges.Select(a => (a.Path, a.DataType, a.NewItemFsProtection)).ToList(),
                cloudWkRepId,
                uvcsConnection,
                coBranch,
                user,
                pathComparison,
                updateMetadataTrId,
                bTmpApplyInMemory);

            ApplyChanged(
                cloudOrgId,
                changedChanges.Select(c => c.Path).ToList(),
                cloudWkRepId,
                uvcsConnection,
                coBranch,
                user,
                pathComparison,
                updateMetadataTrId,
                bTmpApplyInMemory,
                bSkipFailedCheckouts,
                failedCheckouts);
        }

        /// <summary>
        /// Checks out each changed path in the trees. When a lock rule applies to the checkout
        /// branch, it also locks the lockable non-directory files on the UVCS server.
        /// </summary>
        internal static void ApplyChanged(
            uint orgId,
            List<string> changedPaths,
            RepId cloudWkRepId,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            BranchInfo coBranch,
            SEID user,
            StringComparison pathComparison,
            Guid updateMetadataTrId,
            bool bTmpApplyInMemory,
            bool bSkipFailedCheckouts,
            List<ErrorMessage> failedCheckouts)
        {
            if (changedPaths.Count == 0)
                return;

            // In in-memory mode no lock rule is fetched, and a null rule turns off all locking
            // below.
            LockRule lockRule = bTmpApplyInMemory ? null :
                GetLockRule.FromCheckoutBranch(uvcsConnection.Metadata.Server,
                uvcsConnection.Metadata.RepositoryId, coBranch);

            var lockItems = new List<ExtendedLockRepItem>();
            LockedFilesFilter lockedFilesFilter = null;
            IItemHandler itemHandler = null;
            string workspaceName = null;

            // The filter, handler and workspace name are only needed for locking, so they are set
            // up only when a rule exists. The workspace name is the name of the cloud workspace
            // repository.
            if (lockRule != null)
            {
                lockedFilesFilter = new LockedFilesFilter(lockRule.Rules);
                itemHandler = GetTargetHandler.GetItemHandler(uvcsConnection.Metadata.Server);
                workspaceName = RepositoryQueryFactory.Get()
                    .GetRepositoryInfo(orgId, cloudWkRepId).Name;
            }

            // Set when a checkout is rolled back after a failed lock, so the changed tree is
            // cleaned before saving.
            bool bTreeDirty = false;

            foreach (string changedPath in changedPaths)
            {
                // Turns the full path into a path relative to the connection path, as used in both
                // trees.
                ReadOnlySpan<char> uvcsPath = GetUvcsPathFromFullPath.AsSpan(
                    changedPath, uvcsConnection.Path);

                WorkspaceTreeChangedNode changedNode;

                if (!TreeOperations.TryCheckout(
                    uvcsPath,
                    coBranch.Id,
                    user,
                    uvcsConnection.Metadata.ChangedTree,
                    uvcsConnection.Metadata.WorkspaceTree,
                    pathComparison,
                    null,
                    out changedNode))
                {
                    // A null node means the path is in neither tree. A failed checkout that still
                    // returns a node is skipped without any error.
                    if (changedNode == null)
                    {
                        CmException ex = new CmException("ITEM_NOT_FOUND", changedPath);

                        // In non-skip mode this aborts the loop. Checkouts already made stay in
                        // the in-memory trees, and nothing is locked or saved.
                        if (!bSkipFailedCheckouts)
                            throw ex;

                        failedCheckouts.Add(new ErrorMessage(changedPath, ex.Message));
                    }

                    continue;
                }

                // Directories and runs without a lock rule need no lock, but the checkout itself
                // stays.
                if (lockedFilesFilter == null ||
                    changedNode.RevInfo.Type == EnumRevisionType.enDirectory)
                    continue;

                string cmPath = new string(uvcsPath);
                // Only paths that match the lock rules are locked.
                if (!lockedFilesFilter.IsLockable(cmPath))
                    continue;

                ExtendedLockRepItem lockItem = BuildLockRepItem.FromChangedNode(
                    cmPath, changedNode);

                // Without skip mode, locks are collected and sent together after the loop.
                if (!bSkipFailedCheckouts)
                {
                    lockItems.Add(lockItem);
                    continue;
                }

                // In skip mode each file is locked at once, so a failure can be tied to its own
                // path.
                try
                {
                    LockExtendedItemsOnUvcs(
                        uvcsConnection.Metadata.RepositoryId,
                        coBranch.Id,
                        new ExtendedLockRepItem[] { lockItem },
                        workspaceName,
                        uvcsConnection.Id,
                        itemHandler);
                }
                catch (Exception ex)
                {
                    // The failure is recorded, the changed node is marked as not checked out, and
                    // its RevInfo is copied back onto the matching workspace tree node.
                    failedCheckouts.Add(new ErrorMessage(changedPath, ex.Message));
                    changedNode.CheckedOut = false;

                    // Undo entire checkout
                    bTreeDirty = true;
                    FindNode.FindNodeForPath(
                        uvcsPath,
                        uvcsConnection.Metadata.WorkspaceTree,
                        pathComparison).RevInfo = changedNode.RevInfo;
                }
            }

            // In-memory runs stop here, after changing only the trees.
            if (bTmpApplyInMemory)
                return;

            // If this batch lock throws, the checkouts stay in memory but the metadata is not
            // saved.
            if (lockItems.Count > 0)
                LockExtendedItemsOnUvcs(
                    uvcsConnection.Metadata.RepositoryId,
                    coBranch.Id,
                    lockItems.ToArray(),
                    workspaceName,
                    uvcsConnection.Id,
                    itemHandler);

            // The cleaner runs only when at least one checkout was rolled back.
            if (bTreeDirty)
            {
                ChangedTreeCleaner<WorkspaceTreeChangedNode>.CleanStructureNodes(
                    uvcsConnection.Metadata.ChangedTree);
            }

            // Saves the metadata under the caller's transaction id and keeps the id the save
            // returns.
            uvcsConnection.Metadata.Id = UpdateUvcsConnectionMetadata.WithTransactionId(
                orgId,
                cloudWkRepId,
                uvcsConnection.Id,
                uvcsConnection.Metadata,
                updateMetadataTrId,
                user);
        }

        /// <summary>
        /// Adds each new item to both trees. It takes no locks, and it saves the metadata unless
        /// running in memory.
        /// </summary>
        internal static void ApplyAdded(
            uint cloudOrgId,
            List<(string Path, EnumRevisionType DataType, int? FsProtection)> addedItems,
            RepId cloudWkRepId,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            BranchInfo coBranch,
            SEID user,
            StringComparison pathComparison,
            Guid updateMetadataTrId,
            bool bTmpApplyInMemory)
        {
            if (addedItems.Count == 0)
                return;

            // One id sequence is built from the current changed tree and shared by every add in
            // this call.
            var addedItemIdSequence = WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree.AddedItemIdSequence.Build(uvcsConnection.Metadata.ChangedTree);

            // Paths are processed in sorted order. A prefix always sorts before its longer forms,
            // so "/a" comes before "/a/b" and a directory is added before the paths under it.
            foreach (var pathTypeProtection in addedItems.OrderBy(a => a.Path))
            {
                // When no file-system protection is given, -1 is passed instead.
                TreeOperations.Add(
                    uvcsConnection.Metadata.RepositoryId,
                    GetUvcsPathFromFullPath.AsSpan(pathTypeProtection.Path, uvcsConnection.Path),
                    pathTypeProtection.DataType,
                    pathTypeProtection.FsProtection ?? -1,
                    coBranch.Id,
                    user,
                    addedItemIdSequence,
                    uvcsConnection.Metadata.ChangedTree,
                    uvcsConnection.Metadata.WorkspaceTree,
                    pathComparison,
                    null);
            }

            if (bTmpApplyInMemory)
                return;

            uvcsConnection.Metadata.Id = UpdateUvcsConnectionMetadata.WithTransactionId(
                cloudOrgId,
                cloudWkRepId,
                uvcsConnection.Id,
                uvcsConnection.Metadata,
                updateMetadataTrId,
                user);
        }

        /// <summary>
        /// Removes deleted paths from both trees and, unless running in memory, undoes the locks
        /// that the checkout branch holds on checked-out files under those paths.
        /// </summary>
        internal static void ApplyDeleted(
            uint cloudOrgId,
            List<string> deletedPaths,
            RepId cloudWkRepId,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            BranchInfo coBranch,
            SEID user,
            StringComparison pathComparison,
            Guid updateMetadataTrId,
            bool bTmpApplyInMemory)
        {
            if (deletedPaths.Count == 0)
                return;

            // Checked-out revisions are gathered for each path before PartialDelete changes that
            // path's part of the tree.
            List<RevisionInfo> coFileRevisions = new List<RevisionInfo>();

            foreach (string deletedPath in deletedPaths)
            {
                ReadOnlySpan<char> uvcsPath = GetUvcsPathFromFullPath.AsSpan(deletedPath, uvcsConnection.Path);

                if (!bTmpApplyInMemory)
                {
                    FindLocks.FindCheckedOutFileRevisionsForPath(
                        uvcsPath,
                        uvcsConnection.Metadata.ChangedTree,
                        pathComparison,
                        coFileRevisions);
                }

                TreeOperations.PartialDelete(
                    uvcsPath,
                    uvcsConnection.Metadata.ChangedTree,
                    uvcsConnection.Metadata.WorkspaceTree,
                    pathComparison,
                    null);
            }

            // In-memory runs only clean the tree. They collect no revisions, undo no locks and
            // save nothing.
            if (bTmpApplyInMemory)
            {
                ChangedTreeCleaner<WorkspaceTreeChangedNode>
                    .CleanStructureNodes(uvcsConnection.Metadata.ChangedTree);
                return;
            }

            // Keeps only the revisions on which the checkout branch currently holds a lock.
            List<LockRepItem> lockedItemsToUndo = FindLocks.GetLocksToUndo(
                uvcsConnection.Metadata.Server,
                uvcsConnection.Metadata.RepositoryId,
                coFileRevisions,
                coBranch.Id);

            if (lockedItemsToUndo.Count > 0)
            {
                // The item handler is fetched only when there is something to unlock.
                IItemHandler itemHandler =
                    GetTargetHandler.GetItemHandler(uvcsConnection.Metadata.Server);

                itemHandler.EditLockedItems(
                    uvcsConnection.Metadata.RepositoryId,
                    coBranch.Id,
                    lockedItemsToUndo.ToArray(),
                    uvcsConnection.Id,
                    EditLockType.Undo);
            }

            ChangedTreeCleaner<WorkspaceTreeChangedNode>
                .CleanStructureNodes(uvcsConnection.Metadata.ChangedTree);

            // A changed tree that still has children is saved as is.
            if (uvcsConnection.Metadata.ChangedTree.HasChildren)
            {
                uvcsConnection.Metadata.Id = UpdateUvcsConnectionMetadata.WithTransactionId(
                    cloudOrgId,
                    cloudWkRepId,
                    uvcsConnection.Id,
                    uvcsConnection.Metadata,
                    updateMetadataTrId,
                    user);
                return;
            }

            // The UVCS has an issue here:
            // When all the CO changes were deleted, the uploaded json never updates locally
            // because it uploads a null entry. We trick the UVCS into saving an empty tree the next time.
            WorkspaceTreeChangedNode emptyChangedTree = uvcsConnection.Metadata.ChangedTree;
            // The tree is set to null only for the duration of the save.
            uvcsConnection.Metadata.ChangedTree = null;

            uvcsConnection.Metadata.Id = UpdateUvcsConnectionMetadata.WithTransactionId(
                cloudOrgId,
                cloudWkRepId,
                uvcsConnection.Id,
                uvcsConnection.Metadata,
                updateMetadataTrId,
                user);

            // The same empty tree object is put back so that later in-memory code still finds a
            // changed tree.
            uvcsConnection.Metadata.ChangedTree = emptyChangedTree;
        }

        /// <summary>
        /// The first matching test wins: LocallyDeleted, then Private or Ignored (treated as
        /// additions), then Changed. For example, a change flagged both LocallyDeleted and Changed
        /// is treated as a deletion. Any other change type throws NotSupportedException.
        /// </summary>
        static void ClassifyLocalChanges(
            IEnumerable<ChangeInfo> localChanges,
            out List<ChangeInfo> addedChanges,
            out List<ChangeInfo> deletedChanges,
            out List<ChangeInfo> changedChanges)
        {
            addedChanges = new List<ChangeInfo>();
            deletedChanges = new List<ChangeInfo>();
            changedChanges = new List<ChangeInfo>();

            foreach (ChangeInfo change in localChanges)
            {
                if (ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.LocallyDeleted))
                {
                    deletedChanges.Add(change);
                    continue;
                }

                if (ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.Private | ChangeTypes.Ignored))
                {
                    addedChanges.Add(change);
                    continue;
                }

                if (ChangeTypesOperator.ContainsAny(change.ChangeTypes, ChangeTypes.Changed))
                {
                    changedChanges.Add(change);
                    continue;
                }

                throw new NotSupportedException("Not expected type");
            }
        }

        /// <summary>
        /// Sends all items in one lock request. The source carries the workspace name, the
        /// connection id as the workspace GUID, and the checkout branch id, with LockOptions.None.
        /// </summary>
        static void LockExtendedItemsOnUvcs(
            RepId repId,
            long coBrId,
            ExtendedLockRepItem[] lockItems,
            string workspaceName,
            Guid workspaceGuid,
            IItemHandler itemHandler)
        {
            itemHandler.LockExtendedItems(
                repId,
                new ExtendedLockRepSource
                {
                    WorkspaceName = workspaceName,
                    WorkspaceGuid = workspaceGuid,
                    BranchId = coBrId,
                    LockItems = lockItems
                },
                LockOptions.None);
        }
    }
}
