/*
 * Applies only the local changes whose original UVCS item is among the involved changed items,
 * then reports failed checkouts as errors. Failed checkouts are gathered in their own list so
 * their items can first be dropped from the out-of-date results. The changed entry goes for every
 * found node, and the file conflict also goes for files.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Update.Partial;

using ChangeInfo = WebAdmin.WorkspaceApi.Controllers.Uvcs.Status.ChangeInfo;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Update
{
    internal class ApplyInvolvedLocalChanges
    {
        internal static void ApplySkippingFailedCheckouts(
            uint orgId,
            RepId cloudWkRepId,
            OutOfDateCalculator.InvolvedChangedItems involvedChangedItems,
            List<ChangeInfo> localChanges,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            BranchInfo uvcsCoBranch,
            StringComparison pathComparison,
            SEID user,
            Guid updateMetadataTrId,
            OutOfDateItems outOfDateItems,
            List<ErrorMessage> errorMessages)
        {
            // ApplyLocalChanges fills this with one error per failed checkout; if it stays empty,
            // nothing else is touched.
            List<ErrorMessage> failedCheckouts = new List<ErrorMessage>();

            ApplyLocalChanges.ApplySkippingFailedCheckouts(
                orgId,
                cloudWkRepId,
                GetInvolvedChanges(localChanges, involvedChangedItems),
                uvcsConnection,
                uvcsCoBranch,
                pathComparison,
                user,
                updateMetadataTrId,
                failedCheckouts);

            if (failedCheckouts.Count == 0)
                return;

            FilterFailedCheckouts(
                failedCheckouts,
                uvcsConnection.Path,
                uvcsConnection.Metadata.WorkspaceTree,
                outOfDateItems,
                pathComparison);

            // Appended only after filtering, so the out-of-date items no longer list what is
            // reported here as failed.
            errorMessages.AddRange(failedCheckouts);
        }

        /// <summary>
        /// Each failed path is mapped back into the connection's workspace tree, and paths with no
        /// node there are skipped. Removals use the workspace root mount point, the same one
        /// GetInvolvedChanges checks against.
        /// </summary>
        static void FilterFailedCheckouts(
            List<ErrorMessage> failedCheckouts,
            string uvcsRootPath,
            TreeNode uvcsTree,
            OutOfDateItems outOfDateItems,
            StringComparison nameComparison)
        {
            foreach (ErrorMessage failedCheckout in failedCheckouts)
            {
                TreeNode node = FindNode.FindNodeForPath(
                   GetUvcsPathFromFullPath.AsSpan(failedCheckout.Path, uvcsRootPath),
                   uvcsTree,
                   nameComparison);

                if (node == null)
                    continue;

                outOfDateItems.RemoveChanged(MountPointId.WORKSPACE_ROOT, node.ItemId);

                // Directories only lose their changed entry; file conflicts are keyed by the
                // revision's item id.
                if (!node.IsDirectory())
                    outOfDateItems.RemoveFileConflict(MountPointId.WORKSPACE_ROOT, node.RevInfo.ItemId);
            }
        }

        static List<ChangeInfo> GetInvolvedChanges(
            List<ChangeInfo> localChanges,
            OutOfDateCalculator.InvolvedChangedItems involvedChangedItems)
        {
            // Changes with no old content on UVCS, or no revision info for it, are left out.
            List<ChangeInfo> result = new List<ChangeInfo>();

            foreach (ChangeInfo localChange in localChanges)
            {
                // For getting involved changes, we must always find the oldContent changed item id.
                if (localChange.OldContentOnUvcs?.RevisionInfo != null &&
                    involvedChangedItems.Contains(
                        MountPointId.WORKSPACE_ROOT,
                        localChange.OldContentOnUvcs.RevisionInfo.ItemId))
                    result.Add(localChange);
            }

            return result;
        }
    }
}
