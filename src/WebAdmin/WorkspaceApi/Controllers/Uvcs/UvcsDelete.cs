/*
 * Deletes workspace items that fall under one UVCS connection. It resolves the checkout branch and
 * works on the connection's changed tree, or on one built from the workspace tree when none
 * exists. For each deleted path it first collects the checked-out file revisions, then undoes
 * their locks on the UVCS server. Finally it prunes structure-only nodes and saves the metadata to
 * the cloud handler.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Lock;
using Codice.CM.Common.Tree;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    internal static class UvcsDelete
    {
        internal static void DeleteItemsForUvcsConnection(
            uint cloudOrgId,
            RepId cloudWkRepId,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            List<string> items,
            bool bIgnoreCase,
            Guid updateMetadataTrId,
            SEID user)
        {
            BranchInfo coBranch = GetCheckoutBranch.FromUvcsConnection(
                uvcsConnection.Metadata.Server,
                uvcsConnection.Metadata.RepositoryId,
                uvcsConnection.Metadata.TargetId,
                uvcsConnection.Metadata.TargetType);

            // An existing changed tree is used as is; otherwise a new changed tree is converted
            // from the workspace tree.
            WorkspaceTreeChangedNode uvcsChangedTreeCopy = uvcsConnection.Metadata.ChangedTree ??
                    ConvertToWorkspaceTreeChangedNode.FromTreeNode(uvcsConnection.Metadata.WorkspaceTree);

            // Inside the loop, checked-out revisions for a path are gathered before that path is
            // deleted, so this order matters.
            List<RevisionInfo> checkedOutFileRevisions = DeleteOperation(
                uvcsConnection.Path,
                uvcsConnection.Metadata.WorkspaceTree,
                uvcsChangedTreeCopy,
                items,
                bIgnoreCase);

            UnlockCheckedOutItems(
                uvcsConnection.Metadata.Server,
                uvcsConnection.Metadata.RepositoryId,
                uvcsConnection.Id,
                coBranch,
                checkedOutFileRevisions);

            ChangedTreeCleaner<WorkspaceTreeChangedNode>.CleanStructureNodes(
                uvcsChangedTreeCopy);

            // A changed tree left empty after cleaning is stored as null, the same state as a
            // connection with no changes.
            uvcsConnection.Metadata.ChangedTree = uvcsChangedTreeCopy.HasChildren ? uvcsChangedTreeCopy : null;

            // Update cloud handler with changes (non-UVCS-db).
            uvcsConnection.Metadata.Id = UpdateUvcsConnectionMetadata.WithTransactionId(
                cloudOrgId, cloudWkRepId, uvcsConnection.Id, uvcsConnection.Metadata, updateMetadataTrId, user);
        }

        /// <summary>
        /// Each full item path is made relative to the connection root before the lookups. The file
        /// revisions found checked out under all the paths accumulate in one list.
        /// </summary>
        static List<RevisionInfo> DeleteOperation(
            string uvcsConnectionPath,
            TreeNode uvcsWkTree,
            WorkspaceTreeChangedNode uvcsChangedTree,
            List<string> items,
            bool bIgnoreCase)
        {
            List<RevisionInfo> deletedFileRevisions = new List<RevisionInfo>();

            StringComparison comparisonType = bIgnoreCase ?
                StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            foreach (string item in items)
            {
                ReadOnlySpan<char> uvcsItemPath = GetUvcsPathFromFullPath.AsSpan(item, uvcsConnectionPath);

                FindLocks.FindCheckedOutFileRevisionsForPath(
                    uvcsItemPath,
                    uvcsChangedTree,
                    comparisonType,
                    deletedFileRevisions);

                TreeOperations.PartialDelete(
                    uvcsItemPath,
                    uvcsChangedTree,
                    uvcsWkTree,
                    comparisonType,
                    null);
            }

            return deletedFileRevisions;
        }

        /// <summary>
        /// Nothing reaches the server when no checked-out revisions were found or none of them has
        /// a lock to undo. Otherwise, the locks on the checkout branch are undone in one
        /// EditLockedItems call, with the connection id passed as the workspace guid.
        /// </summary>
        static void UnlockCheckedOutItems(
            string uvcsServer,
            RepId uvcsRepId,
            Guid wkGuid,
            BranchInfo coBranch,
            List<RevisionInfo> checkedOutFileRevisions)
        {
            if (checkedOutFileRevisions.Count == 0)
                return;

            List<LockRepItem> locks = FindLocks.GetLocksToUndo(
                uvcsServer,
                uvcsRepId,
                checkedOutFileRevisions,
                coBranch.Id);

            if (locks.Count == 0)
                return;

            GetTargetHandler.GetItemHandler(uvcsServer).EditLockedItems(
                uvcsRepId,
                coBranch.Id,
                locks.ToArray(),
                wkGuid,
                EditLockType.Undo);
        }
    }
}
