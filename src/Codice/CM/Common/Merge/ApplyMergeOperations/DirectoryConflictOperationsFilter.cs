/*
 * Removes from a list of merge differences those lying inside a directory whose deletion is the
 * single operation being applied. FilterOpsUnderDeleteToApply checks for that case, then tests
 * each difference's parent through IsDifferenceUnderItem and IsItemUnderFolder. Those compare item
 * ids first and then ask the supplied IItemUnderFolderChecker, passing the parent path from
 * MergePathOperations.GetParent.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.LogWrapper;

namespace Codice.CM.Common.Merge.ApplyMergeOperations
{
    internal static class DirectoryConflictOperationsFilter
    {
        /// <summary>
        /// Returns the ops list itself unless opsToApply holds exactly one deleted directory; only
        /// then is a new, filtered list returned.
        /// </summary>
        internal static List<Difference> FilterOpsUnderDeleteToApply(
            List<Difference> opsToApply,
            List<Difference> ops,
            IItemUnderFolderChecker underFolderChecker,
            UpdateProgress updateProgress)
        {
            if (opsToApply.Count != 1)
                return ops;

            Difference opToApply = opsToApply[0];

            if (opToApply.Status != Difference.DiffNodeStatus.Deleted)
                return ops;

            if (!opToApply.IsDirectory)
                return ops;

            List<Difference> filteredOps = new List<Difference>();

            foreach (Difference diff in ops)
            {
                if (IsDifferenceUnderItem(diff, opToApply.ItemId, underFolderChecker))
                {
                    // Each dropped difference is counted as applied; a null updateProgress skips
                    // that count.
                    if (updateProgress != null)
                        updateProgress.AddAppliedOperation();

                    continue;
                }

                filteredOps.Add(diff);
            }

            return filteredOps;
        }

        /// <summary>
        /// A move is dropped only when both its source parent and its destination parent are inside
        /// the folder, so a move into or out of it is kept.
        /// </summary>
        static bool IsDifferenceUnderItem(
            Difference diff, object item, IItemUnderFolderChecker underFolderChecker)
        {
            if (diff.Status != Difference.DiffNodeStatus.Moved)
            {
                return IsItemUnderFolder(
                    GetParentPath(diff.Path), diff.ParentItemId, item, underFolderChecker);
            }

            DiffMoved mv = (DiffMoved)diff;

            if (!IsItemUnderFolder(GetParentPath(mv.SrcPath), mv.SrcParentItemId, item, underFolderChecker))
                return false;

            return IsItemUnderFolder(GetParentPath(mv.DstPath), mv.DstParentItemId, item, underFolderChecker);
        }

        static bool IsItemUnderFolder(string cmPath, long itemId, object folderItemId, IItemUnderFolderChecker underFolderChecker)
        {
            // A direct child of the folder matches here without calling the checker.
            if (itemId.Equals(folderItemId))
                return true;

            return underFolderChecker.IsItemUnderFolder(cmPath, itemId, folderItemId);
        }

        static string GetParentPath(string cmPath)
        {
            return MergePathOperations.GetParent(cmPath);
        }
    }
}
