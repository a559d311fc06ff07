/*
 * Wraps server-side merge calculation with security and merge-rule checks. Each entry point first
 * loads the source changeset and checks read and mergefrom permission on its branch. It then loads
 * the destination changeset and checks read permission on its branch, and evaluates the
 * organization's merge rules. Only after that does it run MergeCalculator. When the result carries
 * conflicts, a final result-level permission check runs. The file also holds helpers used around
 * merging: a tree provider that builds trees through a secured item handler with cloaking applied,
 * a set of simple-copied item ids, silent temp-file deletion and a free-path finder over a tree.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.MergeRules;


namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Stateless entry points; every check throws CmException or a security exception instead of
    /// returning a failure, so a returned result means all checks applied to that path passed.
    /// </summary>
    internal static class SecuredCalculateMerge
    {
        /// <summary>
        /// Runs the checks in a fixed order: source read, source mergefrom, destination read, then
        /// merge rules, then the calculation. On return, dstBranchId holds the branch that was
        /// permission-checked, and bMergeRulesBypassed is true only when the bypass option let a
        /// failing rule through.
        /// </summary>
        internal static CalculateMergeResult CalculateForMergeTo(
            uint orgId,
            MergeSource source,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerBranchHandler branchHandler,
            IStoreMergeRules storeMergeRules,
            IMergeRuleOperations mergeRuleOperations,
            out long dstBranchId,
            out bool bMergeRulesBypassed)
        {
            RepId repId = source.repInfo.Id;

            long actualSrcBrId;
            ChangesetInfo srcCsInfo = GetSecuredSourceChangeset(
                orgId, repId, source.srcCsetId,
                trId, user, clientMachine, out actualSrcBrId);

            CheckBranchPermission(orgId, repId, actualSrcBrId,
                Permissions.mergefrom, trId, user, clientMachine);

            ChangesetInfo dstCsInfo = GetChangesetByNumber(
                orgId, repId, source.dstCsetId, trId);

            if (dstCsInfo == null)
            {
                throw new CmException(
                    "CANT_LOCATE_MERGE_DESTINATION_CHANGESET_IN_DATABASE",
                    source.dstCsetId);
            }

            dstBranchId = GetSecuredDstBranchId(
                orgId, repId, source, dstCsInfo,
                trId, user, clientMachine);

            bMergeRulesBypassed = CheckMergeRulesForMergeTo(
                orgId, source, srcCsInfo, dstCsInfo, trId, user, clientMachine,
                branchHandler, storeMergeRules, mergeRuleOperations);

            // Uses the overload without tree providers, so cloaking and secured trees from the
            // source are not applied here.
            CalculateMergeResult mergeResult =
                MergeCalculator.Calculate(orgId, source, trId, user, clientMachine);

            // Only a null conflict set skips the result permission check here; an empty one is
            // still checked.
            if (mergeResult.Result.ResultConflicts == null)
                return mergeResult;

            CheckMergeResultPermission(orgId, repId,
                actualSrcBrId, dstBranchId, srcCsInfo.Owner, dstCsInfo.Owner,
                mergeResult, user);

            return mergeResult;
        }

        /// <summary>
        /// Unlike CalculateForMergeTo, this entry point always enforces merge rules when it
        /// enforces them at all; there is no bypass path. The UseSecuredTrees and
        /// GetOnlyCommonAncestor options skip usage recording, the mergefrom check and the rule
        /// check. Read checks on both branches always run.
        /// </summary>
        internal static CalculateMergeResult Calculate(
            uint orgId,
            MergeSource source,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerItemHandler itemHandler,
            IServerBranchHandler branchHandler,
            IStoreMergeRules storeMergeRules,
            IMergeRuleOperations mergeRuleOperations)
        {
            RepId repId = source.repInfo.Id;

            bool bIsUpdateMerge = IsUpdateMerge(source.mergeOptions);
            bool bIsGetCommonAncestor = IsGetCommonAncestor(source.mergeOptions);

            // Usage is recorded only for a genuinely new merge: the StartingMerge flag is set,
            // there are no previously solved conflicts and it is not in pending merge links.
            if (IsStartingMerge(source) && !bIsUpdateMerge && !bIsGetCommonAncestor)
                ServerPartialUsage.AddMergeOperation(orgId, repId, user);

            long actualSrcBrId;
            ChangesetInfo srcCsInfo = GetSecuredSourceChangeset(
                orgId, repId, source.srcCsetId,
                trId, user, clientMachine, out actualSrcBrId);

            if (!bIsUpdateMerge && !bIsGetCommonAncestor)
            {
                CheckBranchPermission(orgId, repId, actualSrcBrId,
                    Permissions.mergefrom, trId, user, clientMachine);
            }

            ChangesetInfo dstCsInfo = GetChangesetByNumber(
                orgId, repId, source.dstCsetId, trId);

            if (dstCsInfo == null)
            {
                throw new CmException(
                    "CANT_LOCATE_MERGE_DESTINATION_CHANGESET_IN_DATABASE_TRY_UPDATE_WK",
                    source.dstCsetId);
            }

            long actualDstBrId = GetSecuredDstBranchId(
                orgId, repId, source, dstCsInfo,
                trId, user, clientMachine);

            if (!bIsUpdateMerge && !bIsGetCommonAncestor)
            {
                CheckMergeRules(orgId, source.repInfo.Id, srcCsInfo, dstCsInfo,
                    trId, user, clientMachine, branchHandler, storeMergeRules, mergeRuleOperations);
            }

            CalculateMergeResult mergeResult = RunCalculateMerge(
                orgId, source, srcCsInfo, dstCsInfo,
                trId, user, clientMachine, itemHandler);

            if (mergeResult.Result.ResultConflicts == null)
                return mergeResult;

            // With no conflicts, there is nothing for the result permission check to inspect.
            if (mergeResult.Result.ResultConflicts.IsEmpty())
                return mergeResult;

            // With UseSecuredTrees, the trees were already built or filtered per user, so the
            // result permission check is skipped.
            if (MergeOptionsChecker.IsOptionSet(
                    source.mergeOptions, MergeOptions.UseSecuredTrees))
            {
                return mergeResult;
            }

            CheckMergeResultPermission(orgId, repId,
                actualSrcBrId, actualDstBrId, srcCsInfo.Owner, dstCsInfo.Owner, mergeResult, user);

            return mergeResult;
        }

        /// <summary>
        /// Picks the tree providers. If UseSecuredTrees is set and either changeset needs path
        /// permission checks for this user, secured providers are used. Otherwise, cloaking is
        /// applied when cloaked info is present, and plain trees (null providers) are used when it
        /// is not. If UseSecuredTrees is set but neither changeset needs path checks, the call
        /// falls through to the cloaked or plain case.
        /// </summary>
        static CalculateMergeResult RunCalculateMerge(
            uint orgId,
            MergeSource source,
            ChangesetInfo srcCsInfo,
            ChangesetInfo dstCsInfo,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerItemHandler itemHandler)
        {
            if (MergeOptionsChecker.IsOptionSet(
                    source.mergeOptions, MergeOptions.UseSecuredTrees))
            {
                if (IsPathPermissionsCheckNeeded(orgId, source.repInfo.Id, srcCsInfo, user) ||
                    IsPathPermissionsCheckNeeded(orgId, source.repInfo.Id, dstCsInfo, user))
                {
                    // The same instance serves as both the tree provider and the revision
                    // provider.
                    SecuredTreeProvider securedTreeProvider = new SecuredTreeProvider(
                        source.CloakedInfo, itemHandler);
                    return MergeCalculator.Calculate(orgId, source, trId, user, clientMachine,
                        securedTreeProvider, securedTreeProvider);
                }
            }

            if (source.CloakedInfo == null)
            {
                return MergeCalculator.Calculate(
                    orgId, source, trId, user, clientMachine,
                    null, null);
            }

            return MergeCalculator.Calculate(
                orgId, source, trId, user, clientMachine,
                new CloakedTreeProvider(source.CloakedInfo),
                new CloakedTreeRevisionProvider(source.CloakedInfo));
        }

        /// <summary>
        /// Returns true when UseSecuredTrees is set; callers treat that flag as the update-merge
        /// case.
        /// </summary>
        static bool IsUpdateMerge(MergeOptions options)
        {
            return MergeOptionsChecker.IsOptionSet(
                options, MergeOptions.UseSecuredTrees);
        }

        static bool IsGetCommonAncestor(MergeOptions options)
        {
            return MergeOptionsChecker.IsOptionSet(
                options, MergeOptions.GetOnlyCommonAncestor);
        }

        static bool IsStartingMerge(MergeSource source)
        {
            if (!MergeOptionsChecker.IsOptionSet(
                    source.mergeOptions, MergeOptions.StartingMerge))
                return false;

            if (source.PreviousSolvedConflicts != null
                && source.PreviousSolvedConflicts.Count > 0)
                return false;

            return !MergeCalculator.IsMergeSourceInPendingMergeLinks(source);
        }

        /// <summary>
        /// Loads the source changeset or throws when it is missing. It resolves the branch the
        /// changeset effectively belongs to and requires read permission on that branch.
        /// </summary>
        static ChangesetInfo GetSecuredSourceChangeset(
            uint orgId,
            RepId repId,
            long srcCsetId,
            Guid trId,
            SEID user,
            string clientMachine,
            out long actualSrcBrId)
        {
            ChangesetInfo srcCsInfo = GetChangesetByNumber(orgId, repId, srcCsetId, trId);
            if (srcCsInfo == null)
            {
                throw new CmException("CANT_LOCATE_MERGE_SOURCE_CHANGESET_IN_DATABASE", srcCsetId);
            }

            // A BranchId of -1 means the changeset has no branch of its own, so the branch of its
            // parent changeset is used. For example, BranchId -1 with ParentId 57 uses the branch
            // of changeset 57.
            actualSrcBrId = srcCsInfo.BranchId == -1 ?
                DataQueryFactory.Get().GetBranchIdByChangesetId(orgId, repId, srcCsInfo.ParentId) :
                srcCsInfo.BranchId;

            CheckBranchPermission(orgId, repId, actualSrcBrId,
                Permissions.read, trId, user, clientMachine);

            return srcCsInfo;
        }

        /// <summary>
        /// An explicit dstBrId in the source wins; 0 means "use the destination changeset's
        /// branch". For example, dstBrId 0 with a changeset on branch 42 gives 42, while dstBrId 9
        /// gives 9. Read permission is required on the chosen branch.
        /// </summary>
        static long GetSecuredDstBranchId(
            uint orgId,
            RepId repId,
            MergeSource source,
            ChangesetInfo dstCsInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            long dstBranchId = source.dstBrId == 0 ? dstCsInfo.BranchId : source.dstBrId;
            CheckBranchPermission(orgId, repId, dstBranchId,
                Permissions.read, trId, user, clientMachine);

            return dstBranchId;
        }

        /// <summary>
        /// Returns whether rules were actually bypassed. Without SkipMergeRulesCheck, the rules are
        /// enforced and a violation throws. With it, shelve merges return false without evaluating
        /// the rules. Other merges need bypass rights and must pass evaluation; a failure is logged
        /// to the audit trail as a warning and the merge goes ahead.
        /// </summary>
        static bool CheckMergeRulesForMergeTo(
            uint orgId,
            MergeSource source,
            ChangesetInfo srcCsInfo,
            ChangesetInfo dstCsInfo,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerBranchHandler branchHandler,
            IStoreMergeRules storeMergeRules,
            IMergeRuleOperations mergeRuleOperations)
        {
            bool bIsBypassOptionSet =
                MergeOptionsChecker.IsOptionSet(
                    source.mergeOptions, MergeOptions.SkipMergeRulesCheck);

            if (!bIsBypassOptionSet)
            {
                CheckMergeRules(orgId, source.repInfo.Id, srcCsInfo, dstCsInfo,
                    trId, user, clientMachine, branchHandler, storeMergeRules, mergeRuleOperations);
                return false;
            }

            bool bIsShelveMerge =
                MergeOptionsChecker.IsOptionSet(
                    source.mergeOptions, MergeOptions.CreateShelve);

            if (bIsShelveMerge)
                return false;

            // Requesting a bypass without the right to bypass fails the whole operation, even if
            // the rules would have passed.
            if (!CheckMergeRulesBypass.CanBypass(orgId, user))
                throw new CmException("MERGE_RULES_BYPASS_NOT_ALLOWED");

            BranchInfo srcBranchInfo;
            BranchInfo dstBranchInfo;
            CheckMerge.Result bypassResult =
                EvaluateMergeRules(orgId, source.repInfo.Id, srcCsInfo, dstCsInfo, trId, user,
                    clientMachine, branchHandler, storeMergeRules, mergeRuleOperations,
                    out srcBranchInfo, out dstBranchInfo);

            // A bypass that was requested but not needed does not count as a bypass and is not
            // audited.
            if (bypassResult == CheckMerge.Result.OK)
                return false;

            Audit.Log.Write(
                Audit.AuditLevel.Warning, orgId, source.repInfo.Id,
                user, clientMachine,
                "Merge rules bypassed merging '{0}' into '{1}'. First failing rule: {2}",
                srcBranchInfo?.BranchName, dstBranchInfo?.BranchName, bypassResult);

            return true;
        }

        /// <summary>
        /// Turns any failing rule result into a CmException whose key names the rule. For
        /// NotFromChildren and NotFromParent, the destination branch name is passed first, and for
        /// the others the source name comes first.
        /// </summary>
        static void CheckMergeRules(
            uint orgId,
            RepId repId,
            ChangesetInfo srcCsInfo,
            ChangesetInfo dstCsInfo,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerBranchHandler branchHandler,
            IStoreMergeRules storeMergeRules,
            IMergeRuleOperations mergeRuleOperations)
        {
            BranchInfo srcBranch;
            BranchInfo dstBranch;
            switch (EvaluateMergeRules(
                orgId, repId, srcCsInfo, dstCsInfo, trId, user, clientMachine,
                branchHandler, storeMergeRules, mergeRuleOperations,
                out srcBranch, out dstBranch))
            {
                case CheckMerge.Result.OK:
                    return;

                case CheckMerge.Result.NotInitializedCorrectly:
                    throw new CmException("MERGE_COULD_NOT_CHECK_RULES");

                case CheckMerge.Result.NotReviewed:
                    throw new CmException("MERGE_DID_NOT_SATISFY_RULES_SRC_BRANCH_WAS_NOT_REVIEWED",
                        srcBranch.BranchName,
                        dstBranch.BranchName);

                case CheckMerge.Result.NoMatch:
                    throw new CmException("MERGE_DID_NOT_SATISFY_RULES_NO_MATCH",
                        srcBranch.BranchName,
                        dstBranch.BranchName);

                case CheckMerge.Result.NotFromChildren:
                    throw new CmException("MERGE_DID_NOT_SATISFY_RULES_NOT_FROM_CHILDREN",
                        dstBranch.BranchName,
                        srcBranch.BranchName);

                case CheckMerge.Result.NotFromParent:
                    throw new CmException("MERGE_DID_NOT_SATISFY_RULES_NOT_FROM_PARENT",
                        dstBranch.BranchName,
                        srcBranch.BranchName);

                case CheckMerge.Result.NoMergeRequest:
                    throw new CmException("MERGE_DID_NOT_SATISFY_RULES_NO_MERGE_REQUEST",
                        srcBranch.BranchName,
                        dstBranch.BranchName);
            }
        }

        /// <summary>
        /// Short-circuits to OK before touching branch data: when both changesets are on the same
        /// branch, when the source has a negative id and no branch (-1), or when the organization
        /// has no rules. In those early cases src and dst stay null, which is why callers must
        /// tolerate null branch infos on OK.
        /// </summary>
        static CheckMerge.Result EvaluateMergeRules(
            uint orgId,
            RepId repId,
            ChangesetInfo srcCsInfo,
            ChangesetInfo dstCsInfo,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerBranchHandler branchHandler,
            IStoreMergeRules storeMergeRules,
            IMergeRuleOperations mergeRuleOperations,
            out BranchInfo src,
            out BranchInfo dst)
        {
            src = null;
            dst = null;

            if (srcCsInfo.BranchId == dstCsInfo.BranchId)
                return CheckMerge.Result.OK;

            if (srcCsInfo.ChangesetId < 0
                && srcCsInfo.BranchId == -1)
                return CheckMerge.Result.OK;

            // Rules are stored per organization name, not per id, so the id is translated first.
            MergeRule[] mergeRules = storeMergeRules.Read(
                Organizations.GetOrganizationNameFromId(Organizations.GetIfConfigured(), orgId));

            if (mergeRules == null || mergeRules.Length == 0)
                return CheckMerge.Result.OK;

            RepositoryInfo repInfo =
                RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId);

            src = branchHandler.GetBranchInfo(orgId, repId,
                srcCsInfo.BranchId, trId, user, clientMachine);
            dst = branchHandler.GetBranchInfo(orgId, repId,
                dstCsInfo.BranchId, trId, user, clientMachine);

            return CheckMerge.CanTakePlace(orgId,
                repInfo, src, dst, mergeRules, trId, user, clientMachine, mergeRuleOperations);
        }

        /// <summary>
        /// Delegates to the organization's permission checker. It passes the repository type, both
        /// branches and owners, the conflicts and both trees, so per-item permissions can be
        /// validated against the merge outcome.
        /// </summary>
        static void CheckMergeResultPermission(
            uint orgId,
            RepId repId,
            long srcBranchId,
            long dstBranchId,
            SEID srcOwner,
            SEID dstOwner,
            CalculateMergeResult result,
            SEID user)
        {
            SecurityManager.SecurityFactory.GetCheckPermission(orgId)
                .CheckMergeResultPermissions(orgId, repId,
                    RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId),
                    srcBranchId, dstBranchId,
                    srcOwner, dstOwner,
                    result.Result.ResultConflicts,
                    result.SrcTree, result.DstTree, user);
        }

        /// <summary>
        /// Returns quietly when the permission is granted; otherwise it throws a security ACL
        /// exception that names the branch and the permission.
        /// </summary>
        static void CheckBranchPermission(
            uint orgId,
            RepId repId,
            long brId,
            Permissions permission,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (SecurityManager.SecurityFactory.GetCheckPermission(orgId)
                .CheckRepObjectPermission(
                    orgId, repId, brId, permission,
                    ObjectType.Branch, trId, user, clientMachine))
                return;

            SecurityManager.SecurityHandler.ThrowSecurityAclException(repId, brId, permission.ToString());
        }

        /// <summary>
        /// Asks whether path-level permissions apply to this user on the changeset's branch and
        /// owner; this decides whether secured trees are needed.
        /// </summary>
        static bool IsPathPermissionsCheckNeeded(
            uint orgId,
            RepId repId,
            ChangesetInfo cset,
            SEID user)
        {
            return SecurityManager.SecurityFactory.GetCheckPermission(orgId)
                .IsPathPermissionsCheckNeeded(orgId, repId, cset.BranchId, cset.Owner, user);
        }

        static ChangesetInfo GetChangesetByNumber(
            uint orgId,
            RepId repId,
            long csetId,
            Guid trId)
        {
            return DataQueryFactory.Get().FindChangesetByNumber(
                orgId, repId, csetId, trId);
        }
    }

    /// <summary>
    /// Builds merge trees through a secured item handler and applies the cloaking settings captured
    /// at construction, so each tree reflects both the user's access and the cloaked rules.
    /// </summary>
    internal class SecuredTreeProvider :
        MergeResolver.ITreeProvider,
        ITreeRevisionProvider
    {
        public SecuredTreeProvider(
            MergeCloakedInfo cloakedInfo,
            IServerItemHandler securedItemHandler)
        {
            // Without cloaked info there is no mount path or rule list, and the options default to
            // taking rules from the client workspace.
            mMountPath = cloakedInfo != null ? cloakedInfo.MountPath : null;
            mCloakedRules = cloakedInfo != null ? cloakedInfo.CloakedRules : null;
            mCloakedOptions = cloakedInfo == null ?
                CloakedOptions.WkCloakedRulesFromClient : cloakedInfo.Options;

            mSecuredItemHandler = securedItemHandler;
        }

        /// <summary>
        /// Returns null when the handler finds no revision. Otherwise it builds the recursive
        /// cloaked tree for that item as of the revision's changeset.
        /// </summary>
        public TreeNode GetTreeForRevision(
            uint orgId, RepId repId, long revId, Guid trId, SEID user, string clientMachine)
        {
            RevisionInfo revInfo = mSecuredItemHandler.GetRevisionInfo(orgId, repId, revId, trId, user, clientMachine);
            if (revInfo == null)
                return null;

            RevSpec revspec = new RevSpec();

            revspec.itemId = revInfo.ItemId;
            revspec.changesetNumber = revInfo.Changeset;

            return mSecuredItemHandler.GetChangesetCloakedTreeForRevisionByRevSpec(
                orgId, repId, revspec,
                null, TreeOptions.Recursive,
                mCloakedRules, mMountPath, mCloakedOptions,
                trId, user, clientMachine);
        }

        /// <summary>
        /// Returns one recursive cloaked tree per changeset id, rooted at "/", in the same order as
        /// csIds; an empty array gives an empty result.
        /// </summary>
        public TreeNode[] GetTrees(
            uint orgId, RepId repId, long[] csIds, Guid trId, SEID user, string clientMachine)
        {
            TreeNode[] result = new TreeNode[csIds.Length];
            for (int i = 0; i < csIds.Length; i++)
            {
                result[i] = mSecuredItemHandler.GetChangesetCloakedTree(
                    orgId, repId, csIds[i], "/", TreeOptions.Recursive,
                    mCloakedRules, mMountPath, mCloakedOptions,
                    trId, user, clientMachine);
            }

            return result;
        }

        readonly string mMountPath;
        readonly List<string> mCloakedRules;
        readonly CloakedOptions mCloakedOptions;

        readonly IServerItemHandler mSecuredItemHandler;
    }

    /// <summary>
    /// Tracks item ids marked as simple copies. Ids are compared with their own equality, so boxed
    /// numbers match by value. Adding a duplicate or removing an absent id has no effect.
    /// </summary>
    class SimpleCopiedItems
    {
        internal void AddSimpleCopied(object itemId)
        {
            mSimpleCopiedItemIds.Add(itemId);
        }

        internal void RemoveSimpleCopied(object itemId)
        {
            mSimpleCopiedItemIds.Remove(itemId);
        }

        internal bool IsSimpleCopied(object itemId)
        {
            return mSimpleCopiedItemIds.Contains(itemId);
        }

        HashSet<object> mSimpleCopiedItemIds = new HashSet<object>();
    }

    /// <summary>
    /// Best-effort cleanup of temporary files.
    /// </summary>
    internal static class TmpFS
    {
        internal static void DeleteFiles(List<string> files)
        {
            foreach (string file in files)
                DeleteFile(file);
        }

        /// <summary>
        /// Any exception from the existence check or the delete is swallowed, so a file that cannot
        /// be removed stays behind and the caller is not told.
        /// </summary>
        internal static void DeleteFile(string file)
        {
            try
            {
                if (!File.Exists(file))
                    return;

                File.Delete(file);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Finds a path that is not yet used in a given tree, for placing conflicting items.
    /// </summary>
    public class TreeConflictPath
    {
        public static string GetNotUsedPath(
            string path,
            TreeNode tree)
        {
            return ConflictPath.GetNotUsedPath(path, new TreeNodeChecker(tree));
        }

        /// <summary>
        /// A path counts as in use when TreeWalker finds a node for it in the tree; paths are
        /// always "/"-separated, whatever the platform.
        /// </summary>
        class TreeNodeChecker : ConflictPath.ICheckPathInUse
        {
            internal TreeNodeChecker(TreeNode tree)
            {
                mTree = tree;
            }

            public bool IsPathInUse(string path)
            {
                return TreeWalker.GetNodeForPath(path, mTree) != null;
            }

            public string GetPathSeparator()
            {
                return "/";
            }

            TreeNode mTree;
        }
    }
}
