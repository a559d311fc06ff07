using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

using static SecurityManager.CheckPerm.CheckPermission;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    /// <summary>
    /// Rejects a merge when any change or conflict it holds touches something the user cannot read
    /// on either branch. It logs the first cause and throws SECURITY_CANT_MERGE_CHANGE.
    /// </summary>
    internal static class SecuredPathMergeResultPermissionsChecker
    {
        internal static void CheckMergeResultPermissions(
            uint orgId,
            RepId repId,
            long srcBrId,
            long dstBrId,
            SEID srcOwner,
            SEID dstOwner,
            MergeTreeResult merges,
            TreeNode dstTree,
            SEID currentUser,
            IPermissionSeidRetriever seidRetriever,
            IAclRetriever aclRetriever,
            ISecuredPathRetriever secPathRetriever,
            PermissionCalculator permissionCalculator)
        {
            // Administrators skip every check.
            if (seidRetriever.IsAdministrator(orgId, currentUser))
            {
                return;
            }

            // Each branch has its own secured paths, so each side of the merge is judged with its
            // own checker.
            PathVisibilityChecker srcVisibilityChecker = PathVisibilityChecker.BuildVisibilityChecker(
                orgId, repId, srcBrId, currentUser, srcOwner,
                seidRetriever, aclRetriever, secPathRetriever, permissionCalculator);

            PathVisibilityChecker dstVisibilityChecker = PathVisibilityChecker.BuildVisibilityChecker(
                orgId, repId, dstBrId, currentUser, dstOwner,
                seidRetriever, aclRetriever, secPathRetriever, permissionCalculator);

            // The merge is checked in full when either side has a hidden path.
            if (srcVisibilityChecker.AreAllPathsVisible(orgId)
                && dstVisibilityChecker.AreAllPathsVisible(orgId))
            {
                return;
            }

            // Ids of items hidden in the destination tree. Only the keys are read. Every id check
            // below uses this destination cache, for both sides.
            Dictionary<object, object> dstPrunedItemsIds = SecuredPathTreePruner.GetPrunedItemsIdsCache(
                orgId, dstTree, dstVisibilityChecker);

            CheckMergeResultPermissions(
                orgId, merges, srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);
        }

        /// <summary>
        /// Runs the groups in a fixed order and stops at the first failure, so the order decides
        /// which cause is logged. Later groups then go unchecked.
        /// </summary>
        internal static void CheckMergeResultPermissions(
            uint orgId,
            MergeTreeResult merges,
            IPathVisibilityChecker srcVisibilityChecker,
            IPathVisibilityChecker dstVisibilityChecker,
            Dictionary<object, object> dstPrunedItemsIds)
        {
            CheckDirectoryConflictPermissions(orgId, merges.AddMoveConflicts,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            // Operations to apply are tested only with the source checker, while their ids are
            // tested against the destination cache.
            CheckOperationsToApplyPermissions(orgId, merges.AddsToApply,
                srcVisibilityChecker, dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(orgId, merges.ChangeDeleteConflicts,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(orgId, merges.CyleMoveConflicts,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(orgId, merges.DeleteChangeConflicts,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(orgId, merges.DeleteMoveConflicts,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(orgId, merges.DeleteMoveSourceConflicts,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            CheckOperationsToApplyPermissions(orgId, merges.DeletesToApply,
                srcVisibilityChecker, dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(orgId, merges.DivergentMoveConflicts,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(orgId, merges.EvilTwins,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            CheckFileConflictPermissions(orgId, merges.FileConflicts,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            CheckFileConflictPermissions(orgId, merges.FilesModifiedOnSource,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            CheckOperationsToApplyPermissions(orgId, merges.FSProtectionsToApply,
                srcVisibilityChecker, dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(orgId, merges.LoadedTwiceConflicts,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(orgId, merges.MoveAddConflicts,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(orgId, merges.MoveDeleteConflicts,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(orgId, merges.MovedEvilTwins,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(orgId, merges.MoveSourceDeleteConflicts,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            CheckOperationsToApplyPermissions(orgId, merges.MovesToApply,
                srcVisibilityChecker, dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(orgId, merges.ReadonlyXlinkConflicts,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(orgId, merges.WritableXlinkConflicts,
                srcVisibilityChecker, dstVisibilityChecker, dstPrunedItemsIds);

            // Dependencies are tested with the destination checker. They are copied into a
            // List<Difference> to match the List<T> parameter.
            CheckOperationsToApplyPermissions(orgId, new List<Difference>(merges.AddDependencies),
                dstVisibilityChecker, dstPrunedItemsIds);

            CheckOperationsToApplyPermissions(orgId, new List<Difference>(merges.MoveDependencies),
                dstVisibilityChecker, dstPrunedItemsIds);
        }

        /// <summary>
        /// For each operation it checks the path, then the item id, then the parent id, and for
        /// moves also the source parent. The first hit throws.
        /// </summary>
        private static void CheckOperationsToApplyPermissions<T>(
            uint orgId,
            List<T> opsToApply,
            IPathVisibilityChecker visibilityChecker,
            Dictionary<object, object> dstPrunedItemsIds)
            where T : Difference
        {
            foreach (T diff in opsToApply)
            {
                if (!visibilityChecker.IsPathVisible(orgId, diff.Path))
                {
                    LogNotVisibleChange(diff, diff.Path);
                    throw new CmException("SECURITY_CANT_MERGE_CHANGE");
                }

                if (dstPrunedItemsIds.ContainsKey(diff.ItemId))
                {
                    LogNotVisibleChange(diff, diff.ItemId);
                    throw new CmException("SECURITY_CANT_MERGE_CHANGE");
                }

                if (dstPrunedItemsIds.ContainsKey(diff.ParentItemId))
                {
                    LogNotVisibleChange(diff, diff.ParentItemId);
                    throw new CmException("SECURITY_CANT_MERGE_CHANGE");
                }

                if (diff.Status == Difference.DiffNodeStatus.Moved)
                {
                    // A generic T cannot be cast straight to DiffMoved, so the cast goes through
                    // Difference. A Moved status is taken to mean the object is a DiffMoved;
                    // otherwise the cast throws.
                    DiffMoved diffMoved = (DiffMoved)(Difference)diff;
                    if (dstPrunedItemsIds.ContainsKey(diffMoved.SrcParentItemId))
                    {
                        LogNotVisibleChange(diff, diffMoved.SrcParentItemId);
                        throw new CmException("SECURITY_CANT_MERGE_CHANGE");
                    }
                }
            }
        }

        /// <summary>
        /// Unlike directory conflicts, file conflicts do not check a moved item's source parent.
        /// </summary>
        private static void CheckFileConflictPermissions(
            uint orgId,
            MergeConflictArray fileConflicts,
            IPathVisibilityChecker srcVisibilityChecker,
            IPathVisibilityChecker dstVisibilityChecker,
            Dictionary<object, object> dstPrunedItemsIds)
        {
            foreach (FileConflict conflict in fileConflicts)
            {
                // Each side's path is tested with its own branch's checker. The ids of both sides
                // are tested against the destination cache.
                CheckFileConflictDiffPath(orgId,
                    conflict, conflict.SrcDiff, srcVisibilityChecker);

                CheckFileConflictDiffPath(orgId,
                    conflict, conflict.DstDiff, dstVisibilityChecker);

                CheckFileConflictDiffItemIds(conflict, conflict.SrcDiff, dstPrunedItemsIds);
                CheckFileConflictDiffItemIds(conflict, conflict.DstDiff, dstPrunedItemsIds);
            }
        }

        private static void CheckDirectoryConflictPermissions(
            uint orgId,
            MergeConflictArray directoryConflicts,
            IPathVisibilityChecker srcVisibilityChecker,
            IPathVisibilityChecker dstVisibilityChecker,
            Dictionary<object, object> dstPrunedItemsIds)
        {
            // The foreach casts each entry to DirectoryConflict, so an array holding another type
            // throws InvalidCastException.
            foreach (DirectoryConflict conflict in directoryConflicts)
            {
                CheckDirectoryConflictDiffPath(orgId,
                    conflict, conflict.SrcDiff, srcVisibilityChecker);

                CheckDirectoryConflictDiffPath(orgId,
                    conflict, conflict.DstDiff, dstVisibilityChecker);

                CheckDirectoryConflictDiffItemIds(conflict, conflict.SrcDiff, dstPrunedItemsIds);
                CheckDirectoryConflictDiffItemIds(conflict, conflict.DstDiff, dstPrunedItemsIds);
            }
        }

        private static void CheckFileConflictDiffPath(
            uint orgId, FileConflict conflict, Difference diff, IPathVisibilityChecker visibilityChecker)
        {
            // A conflict can lack one side, for example a file modified only on the source. A
            // missing side passes.
            if (diff == null)
            {
                return;
            }

            if (visibilityChecker.IsPathVisible(orgId, diff.Path))
            {
                return;
            }

            LogNotVisibleFileConflict(conflict, diff.Path);
            throw new CmException("SECURITY_CANT_MERGE_CHANGE");
        }

        /// <summary>
        /// The item id is checked before the parent id, so when both are hidden the log names the
        /// item.
        /// </summary>
        private static void CheckFileConflictDiffItemIds(
            FileConflict conflict, Difference diff, Dictionary<object, object> dstPrunedItemsIds)
        {
            if (diff == null)
            {
                return;
            }

            if (dstPrunedItemsIds.ContainsKey(diff.ItemId))
            {
                LogNotVisibleFileConflict(conflict, diff.ItemId);

                throw new CmException("SECURITY_CANT_MERGE_CHANGE");
            }

            if (!dstPrunedItemsIds.ContainsKey(diff.ParentItemId))
            {
                return;
            }

            LogNotVisibleFileConflict(conflict, diff.ParentItemId);

            throw new CmException("SECURITY_CANT_MERGE_CHANGE");
        }

        private static void CheckDirectoryConflictDiffPath(
            uint orgId, DirectoryConflict conflict, Difference diff, IPathVisibilityChecker visibilityChecker)
        {
            if (diff == null)
            {
                return;
            }

            if (visibilityChecker.IsPathVisible(orgId, diff.Path))
            {
                return;
            }

            LogNotVisibleDirectoryConflict(conflict, diff.Path);
            throw new CmException("SECURITY_CANT_MERGE_CHANGE");
        }

        private static void CheckDirectoryConflictDiffItemIds(
            DirectoryConflict conflict, Difference diff, Dictionary<object, object> dstPrunedItemsIds)
        {
            if (diff == null)
            {
                return;
            }

            if (dstPrunedItemsIds.ContainsKey(diff.ItemId))
            {
                LogNotVisibleDirectoryConflict(conflict, diff.ItemId);

                throw new CmException("SECURITY_CANT_MERGE_CHANGE");
            }

            if (dstPrunedItemsIds.ContainsKey(diff.ParentItemId))
            {
                LogNotVisibleDirectoryConflict(conflict, diff.ParentItemId);

                throw new CmException("SECURITY_CANT_MERGE_CHANGE");
            }

            // Only moves have a source parent. Hiding it would conceal the item's previous
            // location.
            if (diff.Status != Difference.DiffNodeStatus.Moved)
            {
                return;
            }

            DiffMoved diffMoved = (DiffMoved)diff;
            if (!dstPrunedItemsIds.ContainsKey(diffMoved.SrcParentItemId))
            {
                return;
            }

            LogNotVisibleDirectoryConflict(conflict, diffMoved.SrcParentItemId);

            throw new CmException("SECURITY_CANT_MERGE_CHANGE");
        }

        /// <summary>
        /// Logs the conflict's name and both sides' status, path and ids, plus what was hidden,
        /// which may be a path or an id.
        /// </summary>
        private static void LogNotVisibleDirectoryConflict(DirectoryConflict conflict, object notVisibleItem)
        {
            // Without a destination diff, only the source side is logged.
            if (conflict.DstDiff == null)
            {
                mLog.WarnFormat("Not visible {0} conflict. Src: {1} '{2}' (item:{3} - parent:{4}). " +
                    "Because '{5}' is not visible.",
                    conflict.GetUnlocalizedName(),
                    conflict.SrcDiff.Status, conflict.SrcDiff.Path,
                    conflict.SrcDiff.ItemId, conflict.SrcDiff.ParentItemId,
                    notVisibleItem);
                return;
            }

            mLog.WarnFormat("Not visible {0} conflict. Src: {1} '{2}' (item:{3} - parent:{4}). " +
                "Dst: {5} '{6}' (item:{7} - parent:{8}). " +
                "Because '{9}' is not visible.",
                conflict.GetUnlocalizedName(),
                conflict.SrcDiff.Status, conflict.SrcDiff.Path,
                conflict.SrcDiff.ItemId, conflict.SrcDiff.ParentItemId,
                conflict.DstDiff.Status, conflict.DstDiff.Path,
                conflict.DstDiff.ItemId, conflict.DstDiff.ParentItemId,
                notVisibleItem);
        }

        private static void LogNotVisibleChange(Difference diff, object notVisibleItem)
        {
            // Moves also log the source path and source parent, so both ends of the move show up.
            if (diff is DiffMoved)
            {
                DiffMoved diffMoved = (DiffMoved)diff;
                mLog.WarnFormat("Not visible {0} change '{1}' (parent:{2}) -> '{3}' (parent:{4}) (item:{5}). " +
                    "Because '{6}' is not visible.",
                    diff.Status, diffMoved.SrcPath, diffMoved.SrcParentItemId,
                    diff.Path, diff.ParentItemId, diff.ItemId,
                    notVisibleItem);

                return;
            }

            mLog.WarnFormat("Not visible {0} change '{1}' (item:{2} - parent:{3}). " +
                "Because '{4}' is not visible.",
                diff.Status, diff.Path, diff.ItemId, diff.ParentItemId,
                notVisibleItem);
        }

        /// <summary>
        /// A file conflict without a destination diff is logged as modified on source.
        /// </summary>
        private static void LogNotVisibleFileConflict(FileConflict conflict, object notVisibleItem)
        {
            if (conflict.DstDiff == null)
            {
                mLog.WarnFormat("Not visible modified on source file '{0}' (item:{1} - parent:{2}). " +
                    "Because '{3}' is not visible.",
                    conflict.SrcDiff.Path, conflict.SrcDiff.ItemId, conflict.SrcDiff.ParentItemId,
                    notVisibleItem);

                return;
            }

            mLog.WarnFormat("Not visible file conflict for item {0}. Src: '{1}' (parentItem:{2}). " +
                "Dst: '{3}' (parentItem:{4}). Because '{5}' is not visible.",
                conflict.SrcDiff.ItemId, conflict.SrcDiff.Path, conflict.SrcDiff.ParentItemId,
                conflict.DstDiff.Path, conflict.DstDiff.ParentItemId, notVisibleItem);
        }

        /// <summary>
        /// All of these warnings go to the "Security" logger.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Security");
    }
}
