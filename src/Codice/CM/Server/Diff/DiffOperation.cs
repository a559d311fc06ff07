/*
 * Computes the differences between two changesets of one repository for a cmpath, optionally
 * overlaid with local changes on either side. Diff loads both changeset trees and trims them in a
 * fixed order: excluded paths, then cloaking, then permission pruning. It then applies the
 * changed-node overlays, walks the two trees with DiffTree and picks either the plain list of
 * differences or the list ordered for applying. When extended merge info is requested, it also
 * collects the merges between the two changesets and keeps only those whose source branch the user
 * may view and read. In every tree array, index 0 is the source side and index 1 the destination
 * side.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.Cloaked;

namespace Codice.CM.Server.Diff
{
    internal static class DiffOperation
    {
        /// <summary>
        /// Pairs the computed differences with the destination tree that was diffed, after
        /// exclusion, cloaking, pruning and any destination overlay, so callers can reuse that tree
        /// without reloading it.
        /// </summary>
        internal struct Result
        {
            internal readonly DiffResult DiffResult;
            internal readonly TreeNode DstTree;

            internal Result(
                DiffResult diffResult,
                TreeNode dstTree)
            {
                DiffResult = diffResult;
                DstTree = dstTree;
            }
        }

        internal static Result Diff(
            uint orgId,
            RepId repId,
            long srcCsetId,
            ChangesetInfo dstCset,
            ChangedNode srcChangedTree,
            ChangedNode dstChangedTree,
            string cmpath,
            DiffModifiers flags,
            DiffExcludedPaths excludedPaths,
            MergeCloakedInfo cloakedInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Usage is recorded before the assertions and changeset checks below run, so calls
            // that fail those checks are still counted.
            ServerPartialUsage.AddDiffOperation(orgId, repId, user);

            CmAssert.AssertFalse(repId.Equals(RepId.Invalid));
            CmAssert.CheckForInvalidIds(srcCsetId);

            DiffResult result = new DiffResult();

            // The same changeset on both sides with no local overlays cannot differ, so an empty
            // list is returned without loading anything; DstTree is null in this case only.
            if (srcCsetId == dstCset.ChangesetId
                && srcChangedTree == null
                && dstChangedTree == null)
            {
                result.Diffs = new List<Difference>();
                return new Result(result, null);
            }

            // Only the source changeset is resolved here, because dstCset arrives already loaded;
            // a null lookup result is turned into CHANGESET_DOESNTEXIST by the next check.
            ChangesetInfo srcCset = GetChangesetInfo(
                orgId, repId, srcCsetId, trId);

            CheckAreValidChangesets(srcCsetId, srcCset, dstCset);

            // UseSecuredTrees drives both the permission pruning of the stored trees and the prune
            // flag passed to the local-change overlays.
            bool bPruneTrees = IsFlagSet(flags,
                DiffModifiers.UseSecuredTrees);

            TreeNode[] differenceTrees = GetDifferencesTrees(
                orgId, repId,
                srcCset, dstCset,
                cmpath, bPruneTrees,
                excludedPaths,
                cloakedInfo,
                trId, user);

            // Overlays are applied to trees that are already excluded, cloaked and pruned; the
            // prune flag goes along so the overlay step knows whether secured trees were
            // requested.
            if (srcChangedTree != null)
            {
                differenceTrees[0] = ApplyLocalChangesToTree.ApplyChanges(
                    differenceTrees[0], srcChangedTree, bPruneTrees);
            }

            if (dstChangedTree != null)
            {
                differenceTrees[1] = ApplyLocalChangesToTree.ApplyChanges(
                    differenceTrees[1], dstChangedTree, bPruneTrees);
            }

            DiffTree dt = new DiffTree();

            if (IsFlagSet(flags, DiffModifiers.IncludeChangedDirectories))
            {
                dt.DiffIncludingChangedDirectories(
                    differenceTrees[0], differenceTrees[1]);
            }
            else
            {
                dt.Diff(differenceTrees[0], differenceTrees[1]);
            }

            // ReturnForApplying asks DiffSorter to order adds, deletes and moves by their
            // dependencies against the source tree; otherwise GetAll returns them grouped by kind
            // without that sorting.
            if (IsFlagSet(flags, DiffModifiers.ReturnForApplying))
            {
                result.Diffs = dt.GetDiffsForApplying(differenceTrees[0]);
            }
            else
            {
                result.Diffs = dt.GetAll();
            }

            // Merge details are computed only on request, because they need an extra query plus
            // one permission check per distinct source branch.
            if (IsFlagSet(flags, DiffModifiers.ExtendedMergeInfo))
            {
                DiffMerges bdm = new DiffMerges(orgId, repId, srcCset, dstCset, trId);
                RevisionMerge[] mergeChanges = bdm.GetMerges(orgId);

                mergeChanges = FilterRevisionMerges(
                    orgId, repId, mergeChanges, trId, user, clientMachine);

                result.MergeChanges = mergeChanges;
            }

            // The destination tree returned here already includes the destination overlay, if one
            // was given.
            return new Result(result, differenceTrees[1]);
        }

        /// <summary>
        /// True only when every bit of option is present in flags: with flags A|B, option A gives
        /// true, but a combined option A|C gives false because C is missing.
        /// </summary>
        internal static bool IsFlagSet(DiffModifiers flags, DiffModifiers option)
        {
            return (flags & option) == option;
        }

        static TreeNode ExcludePaths(TreeNode tree, DiffExcludedPaths excludedPaths)
        {
            if (tree == null || excludedPaths == null)
                return tree;

            return ExcludePathsFromTree.Exclude(tree, excludedPaths);
        }

        /// <summary>
        /// Both trees come from one query and are returned in the order of the ids array, source
        /// then destination. Each trimming step works on the output of the step before it, so
        /// cloaking and pruning never see excluded nodes, and pruning never sees cloaked ones.
        /// </summary>
        static TreeNode[] GetDifferencesTrees(
            uint orgId,
            RepId repId,
            ChangesetInfo srcCset,
            ChangesetInfo dstCset,
            string cmpath,
            bool bPruneTrees,
            DiffExcludedPaths excludedPaths,
            MergeCloakedInfo cloakedInfo,
            Guid trId,
            SEID user)
        {
            TreeNode[] result =
                DataQueryFactory.Get().GetChangesetTrees(
                    orgId, repId,
                    new long[] { srcCset.ChangesetId, dstCset.ChangesetId },
                    cmpath,
                    trId);

            result[0] = ExcludePaths(result[0], excludedPaths);
            result[1] = ExcludePaths(result[1], excludedPaths);

            // Without pruning or cloaking, the excluded trees are already final.
            if (!bPruneTrees &&
                cloakedInfo == null)
                return result;

            // Both sides are cloaked with the same rules, mount path and options.
            if (cloakedInfo != null)
            {
                result[0] = TreeCloaker.CloakTree(
                    orgId,
                    repId,
                    result[0],
                    cmpath,
                    cloakedInfo.CloakedRules,
                    cloakedInfo.MountPath,
                    cloakedInfo.Options,
                    trId,
                    user);

                result[1] = TreeCloaker.CloakTree(
                    orgId,
                    repId,
                    result[1],
                    cmpath,
                    cloakedInfo.CloakedRules,
                    cloakedInfo.MountPath,
                    cloakedInfo.Options,
                    trId,
                    user);
            }

            if (!bPruneTrees)
                return result;

            // Permission pruning runs only when it was requested.
            RepositoryType repType =
                RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId);

            // A branch id of -1 is replaced by the branch of the changeset's parent, so the
            // pruning call gets a concrete branch id.
            long srcBranchId = srcCset.BranchId == -1 ?
                DataQueryFactory.Get().GetBranchIdByChangesetId(orgId, repId, srcCset.ParentId) : srcCset.BranchId;

            long dstBranchId = dstCset.BranchId == -1 ?
                DataQueryFactory.Get().GetBranchIdByChangesetId(orgId, repId, dstCset.ParentId) : dstCset.BranchId;

            // Each side is pruned with its own branch, changeset and owner, so the two trees can
            // lose different nodes for the same user.
            result[0] = SecurityManager.SecurityFactory.GetCheckPermission(orgId).PruneTree(
                orgId, repId,
                repType,
                srcBranchId,
                srcCset.ChangesetId,
                cmpath,
                result[0],
                srcCset.Owner,
                user);

            result[1] = SecurityManager.SecurityFactory.GetCheckPermission(orgId).PruneTree(
                orgId, repId,
                repType,
                dstBranchId,
                dstCset.ChangesetId,
                cmpath,
                result[1],
                dstCset.Owner,
                user);

            return result;
        }

        /// <summary>
        /// Drops merges whose source changeset's branch the user lacks view and read rights on, and
        /// keeps the rest in their original order. Results are cached per branch in the granted and
        /// denied sets, so each distinct branch is checked at most once: five merges from two
        /// branches cost two permission calls.
        /// </summary>
        static RevisionMerge[] FilterRevisionMerges(
            uint orgId,
            RepId repId,
            RevisionMerge[] mergeChanges,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            Permissions viewPermissions = Permissions.view | Permissions.read;
            HashSet<long> grantedBranches = new HashSet<long>();
            HashSet<long> deniedBranches = new HashSet<long>();

            List<RevisionMerge> filteredRevMerges = new List<RevisionMerge>(mergeChanges);
            // Walking backwards keeps index i valid in both lists. RemoveAt only shifts entries
            // above i, which were already visited, so mergeChanges[i] and filteredRevMerges[i]
            // remain the same merge.
            for (int i = filteredRevMerges.Count - 1; i >= 0; i--)
            {
                // The link's source object is expected to be a ChangesetInfo; the cast throws
                // InvalidCastException for any other type.
                long branchId =
                    ((ChangesetInfo)mergeChanges[i].Link.SourceObject).BranchId;

                if (grantedBranches.Contains(branchId))
                    continue;

                if (deniedBranches.Contains(branchId))
                {
                    filteredRevMerges.RemoveAt(i);
                    continue;
                }

                bool bHasPermissions =
                    SecurityManager.SecurityFactory.GetCheckPermission(orgId).CheckRepObjectPermission(
                        orgId, repId, branchId, viewPermissions, ObjectType.Branch,
                        trId, user, clientMachine);
                if (bHasPermissions)
                {
                    grantedBranches.Add(branchId);
                    continue;
                }

                filteredRevMerges.RemoveAt(i);
                deniedBranches.Add(branchId);
            }

            return filteredRevMerges.ToArray();
        }

        /// <summary>
        /// A missing changeset comes back from this lookup unreported; CheckAreValidChangesets
        /// raises the error.
        /// </summary>
        static ChangesetInfo GetChangesetInfo(
            uint orgId,
            RepId repId,
            long csetId,
            Guid trId)
        {
            return DataQueryFactory.Get().FindChangesetByNumber(
                orgId, repId, csetId, trId);
        }

        /// <summary>
        /// Both changesets must exist and be complete before their trees are compared. The checks
        /// run in order, so a missing source reports CHANGESET_DOESNTEXIST even if the destination
        /// is also incomplete. dstCset is not null-checked here, because Diff has already read its
        /// ChangesetId.
        /// </summary>
        static void CheckAreValidChangesets(
            long srcCsetId, ChangesetInfo srcCset, ChangesetInfo dstCset)
        {
            if (srcCset == null)
                throw new CmException(
                    "CHANGESET_DOESNTEXIST", srcCsetId);

            if (!srcCset.bIsComplete)
                throw new CmException(
                    "CANNOT_DIFF_SOURCE_CSET_NOT_COMPLETE",
                    srcCsetId,
                    dstCset.ChangesetId);

            if (!dstCset.bIsComplete)
                throw new CmException(
                    "CANNOT_DIFF_DST_CSET_NOT_COMPLETE",
                    srcCsetId,
                    dstCset.ChangesetId);
        }
    }
}
