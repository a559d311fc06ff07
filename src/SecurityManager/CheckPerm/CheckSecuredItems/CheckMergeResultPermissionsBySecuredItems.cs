using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using static SecurityManager.CheckPerm.CheckPermission;
using System.Collections.Generic;

namespace SecurityManager.CheckPerm.CheckSecuredItems
{
    /// <summary>
    /// Rejects a merge with SECURITY_CANT_MERGE_CHANGE when the current user lacks read access to
    /// any item or folder the merge touches, on either the source or the destination branch.
    /// </summary>
    internal static class CheckMergeResultPermissionsBySecuredItems
    {
        /// <summary>
        /// Returns without checking when there is nothing to merge, when the user is an
        /// administrator, or when neither branch has secured items. Otherwise it checks every
        /// difference in the merge result against both trees.
        /// </summary>
        internal static void CheckPermissions(
            uint orgId,
            RepId repId,
            long srcBrId,
            long dstBrId,
            SEID srcOwner,
            SEID dstOwner,
            MergeTreeResult merges,
            TreeNode srcTree,
            TreeNode dstTree,
            SEID currentUser,
            IPermissionSeidRetriever seidRetriever,
            IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator,
            IGetApplyingSecuredItemAclIdByItemId getSecuredItemAclIdByItemId)
        {
            if (merges.IsEmpty())
                return;

            if (seidRetriever.IsAdministrator(orgId, currentUser))
                return;

            Dictionary<long, long> srcSecuredItems =
                getSecuredItemAclIdByItemId.Get(orgId, repId, srcBrId);

            // When both branches are the same, the lookup result is reused, so the same dictionary
            // serves as the source and destination map.
            Dictionary<long, long> dstSecuredItems = srcBrId == dstBrId ?
                srcSecuredItems : getSecuredItemAclIdByItemId.Get(orgId, repId, dstBrId);

            // With no per-item rules on either branch, access depends only on the branch ACL, so
            // this method has nothing further to check.
            if (srcSecuredItems.Count == 0 && dstSecuredItems.Count == 0)
                return;

            CheckSecuredItemPermissions srcCheckPermissions = CheckSecuredItemPermissions.Build(
                orgId,
                repId,
                srcBrId,
                currentUser,
                srcOwner,
                srcSecuredItems,
                seidRetriever,
                aclRetriever,
                permissionCalculator);

            CheckSecuredItemPermissions dstCheckPermissions = CheckSecuredItemPermissions.Build(
                orgId,
                repId,
                dstBrId,
                currentUser,
                dstOwner,
                dstSecuredItems,
                seidRetriever,
                aclRetriever,
                permissionCalculator);

            // A uniform answer from the base ACL and every secured item lets the whole tree be
            // decided at once. Denied means every item is unreadable, so the merge fails without
            // walking any difference.
            CheckSecuredItemPermissions.AccessResult srcTreeAccess = srcCheckPermissions
                    .GetSameAccessAllItems(Permissions.read);

            if (srcTreeAccess == CheckSecuredItemPermissions.AccessResult.Denied)
                throw new CmException("SECURITY_CANT_MERGE_CHANGE");

            // For a merge within one branch, the source answer already covers the destination,
            // because both use the same secured items.
            if (srcBrId == dstBrId && srcTreeAccess == CheckSecuredItemPermissions.AccessResult.Granted)
                return;

            CheckSecuredItemPermissions.AccessResult dstTreeAccess = dstCheckPermissions
                    .GetSameAccessAllItems(Permissions.read);

            if (dstTreeAccess == CheckSecuredItemPermissions.AccessResult.Denied)
                throw new CmException("SECURITY_CANT_MERGE_CHANGE");

            if (srcTreeAccess == CheckSecuredItemPermissions.AccessResult.Granted &&
                dstTreeAccess == CheckSecuredItemPermissions.AccessResult.Granted)
                return;

            // The parent maps let a lookup walk from any item up to the root, collecting secured
            // ACLs along the way. The root is given the parent -1 so that any lookup of its parent
            // finds an entry instead of throwing.
            Dictionary<long, long> srcParentsCache = BuildParentsCacheFromTree.Build(srcTree);
            Dictionary<long, long> dstParentsCache = BuildParentsCacheFromTree.Build(dstTree);
            // Add throws if the tree's own builder already listed the root item.
            srcParentsCache.Add(srcTree.RevInfo.ItemId, -1);
            dstParentsCache.Add(dstTree.RevInfo.ItemId, -1);

            CheckMergeResultPermissions(
                merges,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);
        }

        /// <summary>
        /// Checks every kind of change in the merge result. Adds and moves that are dependencies
        /// run only against the destination, since they act only on destination items.
        /// </summary>
        static void CheckMergeResultPermissions(
            MergeTreeResult merges,
            CheckSecuredItemPermissions srcCheckPermissions,
            CheckSecuredItemPermissions dstCheckPermissions,
            Dictionary<long, long> srcParentsCache,
            Dictionary<long, long> dstParentsCache)
        {
            CheckFileConflictPermissions(
                merges.FilesModifiedOnSource,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckFileConflictPermissions(
                merges.FileConflicts,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckDirectoryConflict(
                merges.ReadonlyXlinkConflicts,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckDirectoryConflict(
                merges.WritableXlinkConflicts,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckDirectoryConflict(
                merges.DivergentMoveConflicts,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckDirectoryConflict(
                merges.CyleMoveConflicts,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckDirectoryConflict(
                merges.LoadedTwiceConflicts,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckDirectoryConflict(
                merges.EvilTwins,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckDirectoryConflict(
                merges.MovedEvilTwins,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckDirectoryConflict(
                merges.AddMoveConflicts,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckDirectoryConflict(
                merges.MoveAddConflicts,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckDirectoryConflict(
                merges.ChangeDeleteConflicts,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckDirectoryConflict(
                merges.MoveDeleteConflicts,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckDirectoryConflict(
                merges.DeleteChangeConflicts,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckDirectoryConflict(
                merges.DeleteMoveConflicts,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckDirectoryConflict(
                merges.MoveSourceDeleteConflicts,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckDirectoryConflict(
                merges.DeleteMoveSourceConflicts,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckOperationsToApply(
                merges.FSProtectionsToApply,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckOperationsToApply(
                merges.AddsToApply,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckOperationsToApply(
                merges.DeletesToApply,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            CheckMovesOperationsToApply(
                merges.MovesToApply,
                srcCheckPermissions,
                dstCheckPermissions,
                srcParentsCache,
                dstParentsCache);

            // Dependencies are checked only against the destination tree, which is why no source
            // state is passed.
            CheckAddDependencies(merges.AddDependencies, dstCheckPermissions, dstParentsCache);
            CheckMoveDependencies(merges.MoveDependencies, dstCheckPermissions, dstParentsCache);
        }

        /// <summary>
        /// The source side of a file conflict is always checked. The destination side is optional:
        /// a null DstDiff means the destination did not change the item.
        /// </summary>
        static void CheckFileConflictPermissions(
            MergeConflictArray fileConflicts,
            CheckSecuredItemPermissions srcCheckPermissions,
            CheckSecuredItemPermissions dstCheckPermissions,
            Dictionary<long, long> srcParentsCache,
            Dictionary<long, long> dstParentsCache)
        {
            foreach (FileConflict diff in fileConflicts)
            {
                CheckSrcDiff(diff.SrcDiff, srcCheckPermissions, dstCheckPermissions, srcParentsCache, dstParentsCache);

                if (diff.DstDiff != null)
                    CheckDstDiff(diff.DstDiff, dstCheckPermissions, dstParentsCache);
            }
        }

        static void CheckDirectoryConflict(
            MergeConflictArray dirConflicts,
            CheckSecuredItemPermissions srcCheckPermissions,
            CheckSecuredItemPermissions dstCheckPermissions,
            Dictionary<long, long> srcParentsCache,
            Dictionary<long, long> dstParentsCache)
        {
            // A moved side also has its old parent folder checked, so moves go through the
            // move-specific checks.
            foreach (DirectoryConflict diff in dirConflicts)
            {
                if (diff.SrcDiff.Status == Difference.DiffNodeStatus.Moved)
                    CheckSrcMoved(
                        (DiffMoved)diff.SrcDiff,
                        srcCheckPermissions,
                        dstCheckPermissions,
                        srcParentsCache,
                        dstParentsCache);
                else
                    CheckSrcDiff(diff.SrcDiff, srcCheckPermissions, dstCheckPermissions, srcParentsCache, dstParentsCache);

                if (diff.DstDiff != null)
                {
                    if (diff.DstDiff.Status == Difference.DiffNodeStatus.Moved)
                        CheckDstMoved((DiffMoved)diff.DstDiff, dstCheckPermissions, dstParentsCache);
                    else
                        CheckDstDiff(diff.DstDiff, dstCheckPermissions, dstParentsCache);
                }
            }
        }

        static void CheckOperationsToApply(
            List<DiffChanged> opsToApply,
            CheckSecuredItemPermissions srcCheckPermissions,
            CheckSecuredItemPermissions dstCheckPermissions,
            Dictionary<long, long> srcParentsCache,
            Dictionary<long, long> dstParentsCache)
        {
            foreach (DiffChanged op in opsToApply)
            {
                CheckSrcDiff(op, srcCheckPermissions, dstCheckPermissions, srcParentsCache, dstParentsCache);
            }
        }

        static void CheckMovesOperationsToApply(
            List<DiffMoved> movesToApply,
            CheckSecuredItemPermissions srcCheckPermissions,
            CheckSecuredItemPermissions dstCheckPermissions,
            Dictionary<long, long> srcParentsCache,
            Dictionary<long, long> dstParentsCache)
        {
            foreach (DiffMoved moveOp in movesToApply)
            {
                CheckSrcMoved(
                    moveOp,
                    srcCheckPermissions,
                    dstCheckPermissions,
                    srcParentsCache,
                    dstParentsCache);
            }
        }

        static void CheckAddDependencies(
            List<DiffChanged> addDependencies,
            CheckSecuredItemPermissions dstCheckPermissions,
            Dictionary<long, long> dstParentsCache)
        {
            foreach (DiffChanged dependencyOperation in addDependencies)
            {
                CheckDstDiff(dependencyOperation, dstCheckPermissions, dstParentsCache);
            }
        }

        static void CheckMoveDependencies(
            List<DiffMoved> moveDependencies,
            CheckSecuredItemPermissions dstCheckPermissions,
            Dictionary<long, long> dstParentsCache)
        {
            foreach (DiffMoved dependencyOperation in moveDependencies)
            {
                CheckDstMoved(dependencyOperation, dstCheckPermissions, dstParentsCache);
            }
        }

        /// <summary>
        /// Beyond the plain difference checks, a move to another folder also needs read access to
        /// the folder it left. Reading srcParentsCache[SrcParentItemId] throws KeyNotFoundException
        /// if that folder is not in the source tree.
        /// </summary>
        static void CheckSrcMoved(
            DiffMoved diff,
            CheckSecuredItemPermissions srcCheckPermissions,
            CheckSecuredItemPermissions dstCheckPermissions,
            Dictionary<long, long> srcParentsCache,
            Dictionary<long, long> dstParentsCache)
        {
            CheckSrcDiff(diff, srcCheckPermissions, dstCheckPermissions, srcParentsCache, dstParentsCache);

            // When the parent did not change, the move is a rename inside the same folder, and the
            // folder was already checked by CheckSrcDiff.
            if (diff.SrcParentItemId == diff.DstParentItemId)
                return;

            if (!srcCheckPermissions.CheckItemPermissions(
                    diff.SrcParentItemId,
                    true,
                    srcParentsCache[diff.SrcParentItemId],
                    srcParentsCache,
                    Permissions.read))
            {
                throw new CmException("SECURITY_CANT_MERGE_CHANGE");
            }

            // If the old parent folder does not exist on the destination, there is no
            // destination-side folder to check.
            if (!dstParentsCache.ContainsKey(diff.SrcParentItemId))
                return;

            if (!dstCheckPermissions.CheckItemPermissions(
                    diff.SrcParentItemId,
                    true,
                    dstParentsCache[diff.SrcParentItemId],
                    dstParentsCache,
                    Permissions.read))
            {
                throw new CmException("SECURITY_CANT_MERGE_CHANGE");
            }
        }

        /// <summary>
        /// Checks the parent folder and, when present, the item itself, first on the source tree
        /// and then on the destination tree. The destination checks are skipped for entries the
        /// destination tree does not contain, such as items only the source adds.
        /// </summary>
        static void CheckSrcDiff(
            Difference diff,
            CheckSecuredItemPermissions srcCheckPermissions,
            CheckSecuredItemPermissions dstCheckPermissions,
            Dictionary<long, long> srcParentsCache,
            Dictionary<long, long> dstParentsCache)
        {
            // Passing true marks the parent as a directory, so its result is cached for later
            // lookups under the same folder.
            if (!srcCheckPermissions.CheckItemPermissions(
                    diff.ParentItemId,
                    true,
                    srcParentsCache[diff.ParentItemId],
                    srcParentsCache,
                    Permissions.read))
            {
                throw new CmException("SECURITY_CANT_MERGE_CHANGE");
            }

            // A null RevInfo has no item to check, so only its parent folder is checked.
            if (diff.RevInfo != null && !srcCheckPermissions.CheckItemPermissions(
                    diff.RevInfo.ItemId,
                    diff.IsDirectory,
                    diff.ParentItemId,
                    srcParentsCache,
                    Permissions.read))
            {
                throw new CmException("SECURITY_CANT_MERGE_CHANGE");
            }

            if (dstParentsCache.ContainsKey(diff.ParentItemId) && !dstCheckPermissions.CheckItemPermissions(
                    diff.ParentItemId,
                    true,
                    dstParentsCache[diff.ParentItemId],
                    dstParentsCache,
                    Permissions.read))
            {
                throw new CmException("SECURITY_CANT_MERGE_CHANGE");
            }

            if (diff.RevInfo == null)
                return;

            if (!dstParentsCache.ContainsKey(diff.RevInfo.ItemId))
                return;

            if (!dstCheckPermissions.CheckItemPermissions(
                    diff.RevInfo.ItemId,
                    diff.IsDirectory,
                    diff.ParentItemId,
                    dstParentsCache,
                    Permissions.read))
            {
                throw new CmException("SECURITY_CANT_MERGE_CHANGE");
            }
        }

        /// <summary>
        /// Like CheckDstDiff, and also checks the parent folder for a move that changed folders.
        /// The indexer throws KeyNotFoundException if ParentItemId is not in the destination tree.
        /// </summary>
        static void CheckDstMoved(
            DiffMoved diff,
            CheckSecuredItemPermissions dstCheckPermissions,
            Dictionary<long, long> dstParentsCache)
        {
            CheckDstDiff(diff, dstCheckPermissions, dstParentsCache);

            if (diff.SrcParentItemId == diff.DstParentItemId)
                return;

            if (!dstCheckPermissions.CheckItemPermissions(
                    diff.ParentItemId,
                    true,
                    dstParentsCache[diff.ParentItemId],
                    dstParentsCache,
                    Permissions.read))
            {
                throw new CmException("SECURITY_CANT_MERGE_CHANGE");
            }
        }

        /// <summary>
        /// Unlike CheckSrcDiff, this does not test for membership first. The parent must be present
        /// in dstParentsCache, otherwise the indexer throws KeyNotFoundException.
        /// </summary>
        static void CheckDstDiff(
            Difference diff,
            CheckSecuredItemPermissions dstCheckPermissions,
            Dictionary<long, long> dstParentsCache)
        {
            if (!dstCheckPermissions.CheckItemPermissions(
                    diff.ParentItemId,
                    true,
                    dstParentsCache[diff.ParentItemId],
                    dstParentsCache,
                    Permissions.read))
            {
                throw new CmException("SECURITY_CANT_MERGE_CHANGE");
            }

            if (diff.RevInfo == null)
                return;

            if (!dstCheckPermissions.CheckItemPermissions(
                    diff.RevInfo.ItemId,
                    diff.IsDirectory,
                    diff.ParentItemId,
                    dstParentsCache,
                    Permissions.read))
            {
                throw new CmException("SECURITY_CANT_MERGE_CHANGE");
            }
        }
    }
}
