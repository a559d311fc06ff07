/*
 * Runs the out-of-date calculation for one UVCS connection, passing its workspace, head and
 * changed trees along with the repository resolved from its server and repository id. The options
 * always ask for incoming changes and add full update for PartialFullUpdate workspaces. The fully
 * checked directories are narrowed to the selected items first. The involved items and error list
 * are created fresh on each call and filled by the calculator.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Update;
using Codice.CM.Common.Update.Partial;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Workspaces;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Update
{
    public static class CalculateOutOfDateItems
    {
        public static OutOfDateItems Calculate(
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            TreeNode headTree,
            SelectedItemsCache selectedItems,
            bool bIgnoreCase,
            out OutOfDateCalculator.InvolvedChangedItems involvedChangedItems,
            out List<Codice.CM.Common.ErrorMessage> errorMessages)
        {
            // Options are flags, so full update is OR-ed on top of incoming changes.
            OutOfDateCalculator.Options calculateMode = OutOfDateCalculator.Options.IsIncomingChanges;

            if (IsFullUpdateSet(uvcsConnection.Metadata.WorkspaceType))
                calculateMode = calculateMode | OutOfDateCalculator.Options.IsFullUpdate;

            // Both outputs are created before the call so the calculator can append to them.
            involvedChangedItems = new OutOfDateCalculator.InvolvedChangedItems();
            errorMessages = new List<ErrorMessage>();

            // The ignore-case flag picks both the span comparison and the matching string
            // comparer, so path matching and any keyed lookups agree on case.
            return OutOfDateCalculator.CalculateOutOfDateItems(
                uvcsConnection.Path,
                RepositorySpec.BuildFromNameAndResolvedServer(
                    GetUvcsRepositoryName.Get(
                        uvcsConnection.Metadata.Server,
                        uvcsConnection.Metadata.RepositoryId),
                    uvcsConnection.Metadata.Server),
                uvcsConnection.Metadata.WorkspaceTree,
                headTree,
                uvcsConnection.Metadata.ChangedTree,
                GetSelectedFullyCheckedDirectories(
                    uvcsConnection.Metadata.WorkspaceType,
                    uvcsConnection.Metadata.FullyCheckedDirectories,
                    selectedItems),
                errorMessages,
                involvedChangedItems,
                calculateMode,
                bIgnoreCase ?
                    StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal,
                bIgnoreCase ?
                    StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        }

        /// <summary>
        /// Checks run in order. An empty list comes back as the same instance. A PartialFullUpdate
        /// workspace always gets a new empty list. A null selection returns the original list
        /// unfiltered. Otherwise a filtered copy is returned.
        /// </summary>
        static List<Codice.CM.Common.Partial.FullyCheckedDirectory> GetSelectedFullyCheckedDirectories(
            Codice.CM.Common.Workspaces.UvcsConnectionWorkspaceType workspaceType,
            List<Codice.CM.Common.Partial.FullyCheckedDirectory> fullyCheckedDirs,
            SelectedItemsCache selectedItems)
        {
            if (fullyCheckedDirs.Count == 0)
                return fullyCheckedDirs;

            // In full update mode no fully checked directories are passed at all, even when some
            // are recorded.
            if (workspaceType == Codice.CM.Common.Workspaces.UvcsConnectionWorkspaceType.PartialFullUpdate)
                return new List<FullyCheckedDirectory>(0);

            if (selectedItems == null)
                return fullyCheckedDirs;

            // Filtering works on a copy, so the connection's own metadata list is never altered.
            List<FullyCheckedDirectory> filteredDirs = new List<FullyCheckedDirectory>(fullyCheckedDirs);

            PartialUpdateFilter.FilterFullyCheckedDirectories(
                filteredDirs, selectedItems);

            return filteredDirs;
        }

        /// <summary>
        /// Full update depends only on the workspace type being PartialFullUpdate.
        /// </summary>
        static bool IsFullUpdateSet(Codice.CM.Common.Workspaces.UvcsConnectionWorkspaceType workspaceType)
        {
            return workspaceType == Codice.CM.Common.Workspaces.UvcsConnectionWorkspaceType.PartialFullUpdate;
        }
    }
}
