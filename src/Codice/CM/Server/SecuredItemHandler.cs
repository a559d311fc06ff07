/*
 * Puts permission checks in front of another IServerItemHandler, then forwards the item,
 * changeset, tree, merge, diff, data, lock, purge and checkin calls to it. Most public methods
 * follow one pattern. First a check throws when the user lacks a permission. Then the method
 * returns a default when nothing is chained. Otherwise it forwards the call, and some methods
 * filter or prune the result. Every check goes through the organization's ICheckPermission from
 * SecurityManager, with separate helpers for objects, repositories and the repository server. The
 * only instance state is the chained handler; a changeset whose branch id is -1 is checked against
 * its repository instead of a branch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Merge;
using Codice.CM.Server.MergeRules;

namespace Codice.CM.Server
{
    /// <summary>
    /// Guard placed before the next item handler in a chain. Reads need read on the branch of the
    /// changeset, or on the object read; checkins need ci on the branch; lists drop what the user
    /// may not view, and trees lose the secured paths the user may not read. While nothing is
    /// chained every operation returns its empty default.
    /// </summary>
    public class SecuredItemHandler : IChain, IServerItemHandler, ICmService
    {
        /// <summary>
        /// Keeps only the first handler offered under the "IServerItemHandler" name. Later calls,
        /// and calls for any other interface name, leave the field as it is. The cast throws
        /// InvalidCastException when dst does not implement IServerItemHandler.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName == "IServerItemHandler" && mChained == null)
                mChained = (IServerItemHandler)dst;
        }

        /// <summary>
        /// Synchronized on an instance method locks the instance, so concurrent InitService calls
        /// run one at a time. Start-up reaches the chained handler only when that handler is itself
        /// an ICmService.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InitService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).InitService();
        }

        /// <summary>
        /// Forwarded the same way as InitService. Nothing happens when no handler is chained or
        /// when the chained one is not an ICmService.
        /// </summary>
        public void ShutdownService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).ShutdownService();
        }

        #region queries

        /// <summary>
        /// The repository must allow view before the query runs. The result then goes through
        /// FilterViewable, so a list of repository objects loses the entries the user may not view.
        /// Results of any other shape come back as the chained handler built them.
        /// </summary>
        public object ExecuteSimpleQuery(
            uint orgId, RepId repId, Query query, Guid trId, SEID user, string clientMachine)
        {
            CheckRepository(orgId, repId, Permissions.view, user, clientMachine);

            if (mChained == null)
                return null;

            return FilterViewable(
                orgId, repId,
                mChained.ExecuteSimpleQuery(orgId, repId, query, trId, user, clientMachine),
                user, clientMachine);
        }

        public QueryResultWithOffset ExecuteSimpleQueryWithOffsetResult(
            uint orgId,
            RepId repId,
            Query query,
            EnumQueryDirection direction,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Same gate as the single query. A null result passes straight through, and for a
            // non-null one only Result is replaced by its filtered form. Every other property of
            // the returned object stays as the chained handler set it.
            CheckRepository(orgId, repId, Permissions.view, user, clientMachine);

            if (mChained == null)
                return null;

            QueryResultWithOffset result = mChained.ExecuteSimpleQueryWithOffsetResult(
                orgId, repId, query, direction, trId, user, clientMachine);

            if (result != null)
                result.Result = FilterViewable(orgId, repId, result.Result, user, clientMachine);

            return result;
        }

        public object[] ExecuteSimpleQuery(
            uint orgId, RepId[] repIds, Query[] queries, Guid trId, SEID user, string clientMachine)
        {
            if (mChained == null)
                return null;

            // Every repository in the batch must allow view. The first one that fails throws, so
            // none of the queries run.
            foreach (RepId repId in repIds)
                CheckRepository(orgId, repId, Permissions.view, user, clientMachine);

            object[] result = mChained.ExecuteSimpleQuery(
                orgId, repIds, queries, trId, user, clientMachine);

            if (result == null)
                return null;

            // Results are paired with repositories by position: result[i] is filtered with
            // repIds[i]. This requires the chained handler to return one entry per repository, in
            // the order they were given.
            for (int i = 0; i < result.Length; i++)
                result[i] = FilterViewable(orgId, repIds[i], result[i], user, clientMachine);

            return result;
        }

        public void ExecuteQuery(
            uint orgId, RepId repId, string query, Guid trId, SEID user, string clientMachine)
        {
            // Free-text queries need advancedquery rather than view. Nothing is returned, so there
            // is no result to filter.
            CheckRepository(orgId, repId, Permissions.advancedquery, user, clientMachine);

            if (mChained == null)
                return;

            mChained.ExecuteQuery(orgId, repId, query, trId, user, clientMachine);
        }

        public Guid[] GetObjectGuids(
            uint orgId, RepId repId, long[] objIds, Guid trId, SEID user, string clientMachine)
        {
            // GUIDs are looked up after a single repository-wide view check, not after a check per
            // object id.
            CheckRepository(orgId, repId, Permissions.view, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetObjectGuids(orgId, repId, objIds, trId, user, clientMachine);
        }

        public List<long> GetNewRepositoryIds(
            uint orgId, RepId repId, int size, Guid trId, SEID user, string clientMachine)
        {
            // Reserving new ids needs ci on the repository, the same permission the object-data
            // writes below require.
            CheckRepository(orgId, repId, Permissions.ci, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetNewRepositoryIds(orgId, repId, size, trId, user, clientMachine);
        }

        public BranchExplorerData GetBranchExplorer(
            uint orgId,
            RepId repId,
            long utcStartTicks,
            long utcEndTicks,
            BranchExplorerOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // View on the repository gates the whole explorer; per-branch and per-changeset
            // visibility is handled after the data comes back.
            CheckRepository(orgId, repId, Permissions.view, user, clientMachine);

            if (mChained == null)
                return null;

            BranchExplorerData result = mChained.GetBranchExplorer(
                orgId, repId, utcStartTicks, utcEndTicks, options, trId, user, clientMachine);

            // Only a ServerBranchExplorerData carries SecurityCheckDatas. Any other result type,
            // or one without that data, is returned unfiltered.
            ServerBranchExplorerData serverData = result as ServerBranchExplorerData;

            if (serverData != null && serverData.SecurityCheckDatas != null)
            {
                // No value from this call is used, and result is then returned as the same object.
                // Whatever the call removes therefore comes out of the Branches and Changesets
                // lists passed to it.
                BranchExplorerSecurityCheck.CleanBranchesAndChangesets(
                    orgId, repId, serverData.SecurityCheckDatas,
                    serverData.Branches, serverData.Changesets, user, clientMachine);
            }

            return result;
        }

        #endregion

        #region items and revisions

        public void ChangeRevisionType(
            uint orgId,
            RepId repId,
            long itemId,
            EnumRevisionType type,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Changing the revision type is checked as change on the item itself, not on any of
            // its revisions.
            CheckObject(orgId, repId, itemId, ObjectType.Item, Permissions.change, trId, user, clientMachine);

            if (mChained == null)
                return;

            mChained.ChangeRevisionType(orgId, repId, itemId, type, trId, user, clientMachine);
        }

        public void UpdateObject(
            uint orgId,
            RepId repId,
            RepObjectInfo repObjInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The caller sends only an id inside repObjInfo, but CheckObject also needs the
            // object's type. Looking the type up here lets this one method guard updates for
            // objects of any type.
            ObjectType type = DataQueryFactory.Get().GetObjectType(orgId, repId, repObjInfo.Id, trId);

            // Updating object info, such as its comment, needs changecomment on that object rather
            // than change.
            CheckObject(
                orgId, repId, repObjInfo.Id, type, Permissions.changecomment, trId, user, clientMachine);

            if (mChained == null)
                return;

            mChained.UpdateObject(orgId, repId, repObjInfo, trId, user, clientMachine);
        }

        public RevisionInfo ResolveRevSpec(
            uint orgId, RepId repId, RevSpec spec, Guid trId, SEID user, string clientMachine)
        {
            // The revision is not known until the chained handler resolves the spec, so only
            // repository read can be checked beforehand.
            CheckRepository(orgId, repId, Permissions.read, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.ResolveRevSpec(orgId, repId, spec, trId, user, clientMachine);
        }

        public RevisionInfo GetRevisionInfo(
            uint orgId, RepId repId, long revisionId, Guid trId, SEID user, string clientMachine)
        {
            // Read is checked on the revision object itself, so its own ACL is what decides.
            CheckObject(orgId, repId, revisionId, ObjectType.Revision, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetRevisionInfo(orgId, repId, revisionId, trId, user, clientMachine);
        }

        public List<RevisionInfo> GetRevisionsInfo(
            uint orgId,
            RepId repId,
            List<long> revisionIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Each id is checked before the chained handler runs, so a single unreadable revision
            // fails the whole request. A null list makes the foreach throw.
            foreach (long revisionId in revisionIds)
                CheckObject(orgId, repId, revisionId, ObjectType.Revision, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetRevisionsInfo(orgId, repId, revisionIds, trId, user, clientMachine);
        }

        public ChildItem[] GetRevisionChildren(
            uint orgId,
            RepId repId,
            long directoryRevisionId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Only the directory revision is checked. The children come back as the chained
            // handler lists them.
            CheckObject(orgId, repId, directoryRevisionId, ObjectType.Revision, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetRevisionChildren(
                orgId, repId, directoryRevisionId, trId, user, clientMachine);
        }

        public ItemInfo GetItemInfo(
            uint orgId, RepId repId, long itemId, Guid trId, SEID user, string clientMachine)
        {
            CheckObject(orgId, repId, itemId, ObjectType.Item, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetItemInfo(orgId, repId, itemId, trId, user, clientMachine);
        }

        public string[] GetLastItemNames(
            uint orgId, RepId repId, long[] itemIds, Guid trId, SEID user, string clientMachine)
        {
            // Names for any number of item ids are returned under repository read alone.
            CheckRepository(orgId, repId, Permissions.read, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetLastItemNames(orgId, repId, itemIds, trId, user, clientMachine);
        }

        /// <summary>
        /// The history keeps only the revisions on branches the user may view.
        /// </summary>
        public HistoryBase[] GetRevisionHistory(
            uint orgId, RepId repId, long itemId, Guid trId, SEID user, string clientMachine)
        {
            // Read on the item is needed to get any history at all. The filtering by branch
            // afterwards can only narrow what is returned.
            CheckObject(orgId, repId, itemId, ObjectType.Item, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return FilterRevisionHistory.Filter(
                orgId,
                mChained.GetRevisionHistory(orgId, repId, itemId, trId, user, clientMachine),
                GetCheckPermission(orgId),
                user,
                clientMachine);
        }

        public RevisionMerge[] GetRevisionMerges(
            uint orgId,
            RepId repId,
            long objId,
            ObjectType type,
            MergeChangeType changeType,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The object type comes from the caller, so read is checked against whatever kind of
            // object the caller names for objId.
            CheckObject(orgId, repId, objId, type, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetRevisionMerges(
                orgId, repId, objId, type, changeType, trId, user, clientMachine);
        }

        #endregion

        #region changesets

        public ChangesetInfo GetChangesetInfo(
            uint orgId, RepId repId, long csNumber, Guid trId, SEID user, string clientMachine)
        {
            // Two steps guard this lookup. First comes view on the repository. Then, once the
            // changeset is fetched, CheckChangesetRead needs read on its branch, or on the
            // repository for branch -1. An unknown number gives null here, not the CS_NOT_FOUND
            // thrown by GetExistingChangeset.
            CheckRepository(orgId, repId, Permissions.view, user, clientMachine);

            if (mChained == null)
                return null;

            return CheckChangesetRead(
                orgId, repId,
                mChained.GetChangesetInfo(orgId, repId, csNumber, trId, user, clientMachine),
                trId, user, clientMachine);
        }

        public List<ChangesetInfo> GetChangesetsInfo(
            uint orgId,
            RepId repId,
            List<long> csNumbers,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckRepository(orgId, repId, Permissions.view, user, clientMachine);

            if (mChained == null)
                return null;

            List<ChangesetInfo> result = mChained.GetChangesetsInfo(
                orgId, repId, csNumbers, trId, user, clientMachine);

            // Unlike the single lookup, an unreadable changeset in this batch is dropped from the
            // result and nothing is thrown. Null entries are dropped as well.
            return FilterReadableChangesets(orgId, repId, result, trId, user, clientMachine);
        }

        public ChangesetInfo GetChangesetInfo(
            uint orgId, RepId repId, Guid csGuid, Guid trId, SEID user, string clientMachine)
        {
            CheckRepository(orgId, repId, Permissions.view, user, clientMachine);

            if (mChained == null)
                return null;

            return CheckChangesetRead(
                orgId, repId,
                mChained.GetChangesetInfo(orgId, repId, csGuid, trId, user, clientMachine),
                trId, user, clientMachine);
        }

        public IList<ChangesetInfo> GetChangesetsInfo(
            uint orgId,
            RepId repId,
            IList<Guid> csets,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckRepository(orgId, repId, Permissions.view, user, clientMachine);

            if (mChained == null)
                return null;

            IList<ChangesetInfo> result = mChained.GetChangesetsInfo(
                orgId, repId, csets, trId, user, clientMachine);

            // The IList is copied into a List because FilterReadableChangesets uses List.FindAll.
            // The caller therefore gets a new list, not the one returned by the chained handler.
            return result == null
                ? null
                : FilterReadableChangesets(
                    orgId, repId, new List<ChangesetInfo>(result), trId, user, clientMachine);
        }

        public ChangesetInfo GetFirstChangesetOnBranch(
            uint orgId, RepId repId, long brId, Guid trId, SEID user, string clientMachine)
        {
            // Read on the branch is enough; the returned changeset belongs to that same branch.
            CheckObject(orgId, repId, brId, ObjectType.Branch, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetFirstChangesetOnBranch(orgId, repId, brId, trId, user, clientMachine);
        }

        public ChangesetInfo GetParentChangesetForBranch(
            uint orgId, RepId repId, long id, Guid trId, SEID user, string clientMachine)
        {
            // The id parameter is checked as a branch id, so read is needed on that branch.
            CheckObject(orgId, repId, id, ObjectType.Branch, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetParentChangesetForBranch(orgId, repId, id, trId, user, clientMachine);
        }

        public ChangesetInfo GetLastChangesetOnBranch(
            uint orgId, RepId repId, long brId, Guid trId, SEID user, string clientMachine)
        {
            CheckObject(orgId, repId, brId, ObjectType.Branch, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetLastChangesetOnBranch(orgId, repId, brId, trId, user, clientMachine);
        }

        public ChangesetInfo GetNewestChangesetForRepository(
            uint orgId, RepId repId, Guid trId, SEID user, string clientMachine)
        {
            CheckRepository(orgId, repId, Permissions.view, user, clientMachine);

            if (mChained == null)
                return null;

            // The newest changeset may be on any branch, so its branch can only be checked once it
            // is fetched. If that branch is not readable, the call throws instead of returning the
            // changeset.
            return CheckChangesetRead(
                orgId, repId,
                mChained.GetNewestChangesetForRepository(orgId, repId, trId, user, clientMachine),
                trId, user, clientMachine);
        }

        public IList<ChangesetInfo> GetNotMergedHeadsOnBranch(
            uint orgId, RepId repId, long brId, Guid trId, SEID user, string clientMachine)
        {
            CheckObject(orgId, repId, brId, ObjectType.Branch, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            // Only the branch given is checked for read before its heads are listed.
            return mChained.GetNotMergedHeadsOnBranch(orgId, repId, brId, trId, user, clientMachine);
        }

        public IList<ChangesetInfo> GetUnlinkedFromBaseChangesets(
            uint orgId,
            RepId repId,
            IList<long> baseCsets,
            IList<long> heads,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The base and head changeset ids are not checked one by one here; repository read
            // covers them.
            CheckRepository(orgId, repId, Permissions.read, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetUnlinkedFromBaseChangesets(
                orgId, repId, baseCsets, heads, trId, user, clientMachine);
        }

        public ChangesetWalkResult GetUnlinkedFromBaseChangesets(
            uint orgId,
            RepId repId,
            IList<long> baseCsets,
            IList<long> heads,
            ChangesetWalkOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckRepository(orgId, repId, Permissions.read, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetUnlinkedFromBaseChangesets(
                orgId, repId, baseCsets, heads, options, trId, user, clientMachine);
        }

        public IList<MergeLink> GetMergeLinks(
            uint orgId,
            RepId repId,
            ulong fromUtcTicks,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Merge links made since fromUtcTicks are listed under repository read.
            CheckRepository(orgId, repId, Permissions.read, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetMergeLinks(orgId, repId, fromUtcTicks, trId, user, clientMachine);
        }

        /// <summary>
        /// Moving takes the changesets off one branch and onto another, so both must allow change.
        /// </summary>
        public void MoveChangeset(
            uint orgId,
            RepId repId,
            long changesetId,
            long branchId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Project repositories are rejected before any lookup. GetExistingChangeset throws
            // CS_NOT_FOUND for an unknown id, so the checks below never see a null changeset.
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            ChangesetInfo cset = GetExistingChangeset(orgId, repId, changesetId, trId);

            // The source branch is taken from the stored changeset, not from the caller. Change is
            // needed on it as well as on the target branch given in branchId.
            CheckObject(orgId, repId, cset.BranchId, ObjectType.Branch, Permissions.change, trId, user, clientMachine);
            CheckObject(orgId, repId, branchId, ObjectType.Branch, Permissions.change, trId, user, clientMachine);

            if (mChained == null)
                return;

            mChained.MoveChangeset(orgId, repId, changesetId, branchId, trId, user, clientMachine);
        }

        public bool DeleteChangeset(
            uint orgId, RepId repId, long changesetId, Guid trId, SEID user, string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            ChangesetInfo cset = GetExistingChangeset(orgId, repId, changesetId, trId);

            // A shelve (branch -1) has no branch to check, so rmchangeset is checked on the
            // repository; any other changeset is checked on its own branch. With nothing chained
            // the result is false.
            if (cset.BranchId == -1)
                CheckRepository(orgId, repId, Permissions.rmchangeset, user, clientMachine);
            else
                CheckObject(orgId, repId, cset.BranchId, ObjectType.Branch, Permissions.rmchangeset, trId, user, clientMachine);

            if (mChained == null)
                return false;

            return mChained.DeleteChangeset(orgId, repId, changesetId, trId, user, clientMachine);
        }

        public void ResetRepositoryDateIfEmpty(
            uint orgId,
            RepId repId,
            ulong utcTimeTicks,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Resetting the repository date needs replicatewrite rather than ci.
            CheckRepository(orgId, repId, Permissions.replicatewrite, user, clientMachine);

            if (mChained == null)
                return;

            mChained.ResetRepositoryDateIfEmpty(orgId, repId, utcTimeTicks, trId, user, clientMachine);
        }

        #endregion

        #region trees

        public TreeNode GetChangesetTree(
            uint orgId,
            RepId repId,
            long csetNumber,
            string cmpath,
            TreeOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // CheckChangesetNumberRead returns the changeset it checked. It is kept so PruneTree
            // can use that changeset's branch, id and owner without a second lookup.
            ChangesetInfo cset = CheckChangesetNumberRead(orgId, repId, csetNumber, trId, user, clientMachine);

            if (mChained == null)
                return null;

            // The chained handler builds the full tree, and the secured paths the user may not
            // read are then pruned from it. cmpath tells the pruning where the subtree is rooted.
            return PruneTree(
                orgId, repId, cset, cmpath,
                mChained.GetChangesetTree(orgId, repId, csetNumber, cmpath, options, trId, user, clientMachine),
                user);
        }

        public TreeNode GetChangesetCloakedTree(
            uint orgId,
            RepId repId,
            long csetNumber,
            string cmpath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Cloaking rules shape what the chained handler builds. Security pruning is applied on
            // top of them in the same way as for the plain changeset tree.
            ChangesetInfo cset = CheckChangesetNumberRead(orgId, repId, csetNumber, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return PruneTree(
                orgId, repId, cset, cmpath,
                mChained.GetChangesetCloakedTree(
                    orgId, repId, csetNumber, cmpath, treeOptions, cloakedRules, mountPath,
                    cloakedOptions, trId, user, clientMachine),
                user);
        }

        public TreeNode GetChangesetTreeForRevision(
            uint orgId,
            RepId repId,
            long revId,
            TreeOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Read is checked on the revision from which the changeset tree is found.
            CheckObject(orgId, repId, revId, ObjectType.Revision, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetChangesetTreeForRevision(
                orgId, repId, revId, options, trId, user, clientMachine);
        }

        public TreeNode GetChangesetTreeForRevisionByRevSpec(
            uint orgId,
            RepId repId,
            RevSpec revSpec,
            TreeOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Only repository read can be checked, since the revision behind revSpec is unknown
            // until the chained handler resolves it.
            CheckRepository(orgId, repId, Permissions.read, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetChangesetTreeForRevisionByRevSpec(
                orgId, repId, revSpec, options, trId, user, clientMachine);
        }

        public TreeNode GetChangesetCloakedTreeForRevisionByRevSpec(
            uint orgId,
            RepId repId,
            RevSpec revSpec,
            string cmPath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Same gate as the revision-spec tree above; cloaking rules and mount path are passed
            // through untouched.
            CheckRepository(orgId, repId, Permissions.read, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetChangesetCloakedTreeForRevisionByRevSpec(
                orgId, repId, revSpec, cmPath, treeOptions, cloakedRules, mountPath,
                cloakedOptions, trId, user, clientMachine);
        }

        public TreeNode GetPartialChangesetTree(
            uint orgId, RepId repId, long csetId, Guid trId, SEID user, string clientMachine)
        {
            ChangesetInfo cset = CheckChangesetNumberRead(orgId, repId, csetId, trId, user, clientMachine);

            if (mChained == null)
                return null;

            // A partial tree has no path argument, so it is pruned with "/" as its root.
            return PruneTree(
                orgId, repId, cset, "/",
                mChained.GetPartialChangesetTree(orgId, repId, csetId, trId, user, clientMachine),
                user);
        }

        public TreeNode GetChangesetTreeForVirtualRevision(
            uint orgId,
            MergeSource mergeSource,
            long itemId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The repository comes from the merge source. Both the source and the destination
            // changesets must exist and be readable there before the virtual revision tree is
            // built.
            RepId repId = mergeSource.repInfo.Id;

            CheckChangesetNumberRead(orgId, repId, mergeSource.srcCsetId, trId, user, clientMachine);
            CheckChangesetNumberRead(orgId, repId, mergeSource.dstCsetId, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetChangesetTreeForVirtualRevision(
                orgId, mergeSource, itemId, trId, user, clientMachine);
        }

        public SelectorContent GetLastChangesetTreeOnBranch(
            uint orgId,
            RepId repId,
            long brId,
            string cmpath,
            TreeOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Read on the branch is checked first. The changeset whose tree comes back is not
            // known until the chained handler answers.
            CheckObject(orgId, repId, brId, ObjectType.Branch, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            SelectorContent result = mChained.GetLastChangesetTreeOnBranch(
                orgId, repId, brId, cmpath, options, trId, user, clientMachine);

            // PruneSelectorContent looks the changeset up from content.ChangesetId, so pruning
            // uses the branch and owner of the changeset actually returned.
            return PruneSelectorContent(orgId, repId, result, cmpath, trId, user);
        }

        public SelectorContent GetLastChangesetCloakedTreeOnBranch(
            uint orgId,
            RepId repId,
            long brId,
            string cmpath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Same checks and pruning as GetLastChangesetTreeOnBranch, with the cloaking arguments
            // passed through.
            CheckObject(orgId, repId, brId, ObjectType.Branch, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            SelectorContent result = mChained.GetLastChangesetCloakedTreeOnBranch(
                orgId, repId, brId, cmpath, treeOptions, cloakedRules, mountPath,
                cloakedOptions, trId, user, clientMachine);

            return PruneSelectorContent(orgId, repId, result, cmpath, trId, user);
        }

        #endregion

        #region merge

        public MergeResult CalculateMerge(
            uint orgId, MergeSource source, Guid trId, SEID user, string clientMachine)
        {
            // Uses the same secured calculation as the xlink variant and returns only its Result.
            return InternalCalculateMergeToForXlink(orgId, source, trId, user, clientMachine).Result;
        }

        /// <summary>
        /// Needs mergefrom on the source branch, the merge rules of the organization and, for the
        /// conflicts found, the permissions on the paths involved.
        /// </summary>
        public CalculateMergeResult InternalCalculateMergeToForXlink(
            uint orgId, MergeSource source, Guid trId, SEID user, string clientMachine)
        {
            // With nothing chained, this returns an empty CalculateMergeResult rather than null,
            // so CalculateMerge can read .Result without a null check.
            if (mChained == null)
                return new CalculateMergeResult();

            // The chained handler is passed twice: once directly, and once inside
            // MergeRuleOperations together with the attribute handler. The branch and attribute
            // handlers are looked up from ServiceGarage by name on each call.
            return SecuredCalculateMerge.Calculate(
                orgId, source, trId, user, clientMachine,
                mChained, GetBranchHandler(), StoreMergeRulesService.Get(),
                new MergeRuleOperations(GetAttributeHandler(), mChained));
        }

        public MergeToResult MergeTo(
            uint orgId,
            MergeSource source,
            string comment,
            Guid triggersGuid,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // A merge-to started here carries no encryption settings, so null is passed on.
            return InternalMergeToWithEncryption(
                orgId, source, comment, triggersGuid, null, trId, user, clientMachine);
        }

        /// <summary>
        /// The merge is calculated here with the rules and permissions of a merge-to, and then
        /// checked in on the destination branch.
        /// </summary>
        public MergeToResult InternalMergeToWithEncryption(
            uint orgId,
            MergeSource source,
            string comment,
            Guid triggersGuid,
            EncryptionSettings encryptionSettings,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The source repository must not be a project repository; this check runs before
            // anything is calculated.
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, source.repInfo.Id);

            if (mChained == null)
                return null;

            long dstBranchId;
            bool bMergeRulesBypassed;

            // The destination branch and whether the merge rules were bypassed come back through
            // out parameters. The ci check below needs dstBranchId, so it can only run after this
            // calculation.
            CalculateMergeResult mergeResult = SecuredCalculateMerge.CalculateForMergeTo(
                orgId, source, trId, user, clientMachine,
                GetBranchHandler(), StoreMergeRulesService.Get(),
                new MergeRuleOperations(GetAttributeHandler(), mChained),
                out dstBranchId, out bMergeRulesBypassed);

            // ci is needed on the destination branch before the calculated merge is handed to
            // MergeTo.Merge.
            CheckObject(
                orgId, source.repInfo.Id, dstBranchId, ObjectType.Branch, Permissions.ci,
                trId, user, clientMachine);

            // The name is fully qualified because, inside this class, MergeTo alone resolves to
            // the method of that name, not to the MergeTo class.
            return Codice.CM.Server.Merge.MergeTo.Merge(
                orgId, source, dstBranchId, mergeResult, bMergeRulesBypassed, comment,
                triggersGuid, encryptionSettings, trId, user, clientMachine);
        }

        #endregion

        #region diff

        public DiffResult Diff(
            uint orgId,
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            DiffModifiers flags,
            DiffExcludedPaths excludedPaths,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Both changesets are checked before the chained handler computes the difference; see
            // CheckDiffChangesets for how a negative source id is treated.
            CheckDiffChangesets(orgId, repId, srcCsetId, dstCsetId, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.Diff(
                orgId, repId, srcCsetId, dstCsetId, flags, excludedPaths, trId, user, clientMachine);
        }

        public DiffResult DiffWithChanges(
            uint orgId,
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            ChangedNode srcChangedTree,
            ChangedNode dstChangedTree,
            DiffModifiers flags,
            MergeCloakedInfo cloakedInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Same changeset checks as Diff; the changed trees and cloaked info are not examined
            // here.
            CheckDiffChangesets(orgId, repId, srcCsetId, dstCsetId, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.DiffWithChanges(
                orgId, repId, srcCsetId, dstCsetId, srcChangedTree, dstChangedTree, flags,
                cloakedInfo, trId, user, clientMachine);
        }

        public DiffResult SubtreeDiff(
            uint orgId,
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            string cmPath,
            DiffModifiers flags,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The subtree path is not checked on its own; the changeset checks cover the whole
            // diff.
            CheckDiffChangesets(orgId, repId, srcCsetId, dstCsetId, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.SubtreeDiff(
                orgId, repId, srcCsetId, dstCsetId, cmPath, flags, trId, user, clientMachine);
        }

        #endregion

        #region annotate

        public AnnotateNode GetAnnotate(
            uint orgId, RevisionInfo revInfo, Guid trId, SEID user, string clientMachine)
        {
            // The repository and id come from revInfo itself, so read is checked on the revision
            // described by the argument.
            CheckObject(orgId, revInfo.RepId, revInfo.Id, ObjectType.Revision, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetAnnotate(orgId, revInfo, trId, user, clientMachine);
        }

        public AnnotateNode GetAnnotateGraphForBranchDifferences(
            uint orgId,
            RepId repId,
            long brId,
            long itemId,
            long revId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The branch and the revision must both be readable. itemId is not checked on its own.
            CheckObject(orgId, repId, brId, ObjectType.Branch, Permissions.read, trId, user, clientMachine);
            CheckObject(orgId, repId, revId, ObjectType.Revision, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetAnnotateGraphForBranchDifferences(
                orgId, repId, brId, itemId, revId, trId, user, clientMachine);
        }

        public AnnotateNode GetAnnotateGraphForChangesetDifferences(
            uint orgId,
            RepId repId,
            long csetId,
            long itemId,
            long revId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // An unknown changeset number throws CS_NOT_FOUND before the revision is checked.
            CheckChangesetNumberRead(orgId, repId, csetId, trId, user, clientMachine);
            CheckObject(orgId, repId, revId, ObjectType.Revision, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetAnnotateGraphForChangesetDifferences(
                orgId, repId, csetId, itemId, revId, trId, user, clientMachine);
        }

        #endregion

        #region data

        public DataPacket GetObjectData(
            uint orgId,
            RepId repId,
            long revId,
            EnumDataType dataType,
            ulong segment,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Each segment request checks read on its revision, so a large file read in segments
            // is checked once per call.
            CheckObject(orgId, repId, revId, ObjectType.Revision, Permissions.read, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetObjectData(
                orgId, repId, revId, dataType, segment, trId, user, clientMachine);
        }

        public DataPacket GetObjectsData(
            uint orgId,
            RepId repId,
            long[] revIds,
            EnumDataType[] types,
            ulong[] segments,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Every revision in the batch must be readable; a null revIds array passes with no
            // check.
            CheckRevisionsRead(orgId, repId, revIds, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetObjectsData(
                orgId, repId, revIds, types, segments, trId, user, clientMachine);
        }

        public void RemoveFilesData(
            uint orgId, RepId repId, long[] revIds, Guid trId, SEID user, string clientMachine)
        {
            // Removing file data needs rm on the repository; the revision ids are not checked one
            // by one.
            CheckRepository(orgId, repId, Permissions.rm, user, clientMachine);

            if (mChained == null)
                return;

            mChained.RemoveFilesData(orgId, repId, revIds, trId, user, clientMachine);
        }

        public void SetObjectData(
            uint orgId,
            RepId repId,
            long revId,
            BaseObjectDataInfo data,
            ulong segment,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Writes of object data need ci on the repository, the permission also required for
            // reserving new ids.
            CheckRepository(orgId, repId, Permissions.ci, user, clientMachine);

            if (mChained == null)
                return;

            mChained.SetObjectData(orgId, repId, revId, data, segment, trId, user, clientMachine);
        }

        public void SetObjectsData(
            uint orgId,
            RepId repId,
            long[] revIds,
            BaseObjectDataInfo[] datas,
            ulong[] segments,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckRepository(orgId, repId, Permissions.ci, user, clientMachine);

            if (mChained == null)
                return;

            mChained.SetObjectsData(orgId, repId, revIds, datas, segments, trId, user, clientMachine);
        }

        public void SetObjectsDataPacket(
            uint orgId, RepId repId, DataPacket packet, Guid trId, SEID user, string clientMachine)
        {
            CheckRepository(orgId, repId, Permissions.ci, user, clientMachine);

            if (mChained == null)
                return;

            mChained.SetObjectsDataPacket(orgId, repId, packet, trId, user, clientMachine);
        }

        public void ArchiveData(
            uint orgId,
            RepId repId,
            ArchiveSegment[] segments,
            Guid volume,
            string comment,
            string baseFileName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Archiving and unarchiving both need change on the repository.
            CheckRepository(orgId, repId, Permissions.change, user, clientMachine);

            if (mChained == null)
                return;

            mChained.ArchiveData(
                orgId, repId, segments, volume, comment, baseFileName, trId, user, clientMachine);
        }

        public void UnarchiveData(
            uint orgId, RepId repId, long[] revIds, Guid trId, SEID user, string clientMachine)
        {
            CheckRepository(orgId, repId, Permissions.change, user, clientMachine);

            if (mChained == null)
                return;

            mChained.UnarchiveData(orgId, repId, revIds, trId, user, clientMachine);
        }

        public List<FileWithSize> ListBindingsFiles(
            uint orgId, RepId repId, Guid trId, SEID user, string clientMachine)
        {
            // Bindings files are listed and downloaded under repository read and uploaded under
            // ci.
            CheckRepository(orgId, repId, Permissions.read, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.ListBindingsFiles(orgId, repId, trId, user, clientMachine);
        }

        public void UploadBindingsFile(
            uint orgId,
            RepId repId,
            ObjectDataInfoWithSize file,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckRepository(orgId, repId, Permissions.ci, user, clientMachine);

            if (mChained == null)
                return;

            mChained.UploadBindingsFile(orgId, repId, file, trId, user, clientMachine);
        }

        public DataPacket DownloadBindingsFiles(
            uint orgId,
            RepId repId,
            List<string> names,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckRepository(orgId, repId, Permissions.read, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.DownloadBindingsFiles(orgId, repId, names, trId, user, clientMachine);
        }

        #endregion

        #region locks

        public LockRule GetLockRule(
            uint orgId, string repname, Guid trId, SEID user, string clientMachine)
        {
            if (mChained == null)
                return null;

            return mChained.GetLockRule(orgId, repname, trId, user, clientMachine);
        }

        public void AddLockRule(
            uint orgId,
            RepId repId,
            string newRule,
            bool dryRun,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Adding a lock rule, even as a dry run, needs configlocks on the repository.
            CheckRepository(orgId, repId, Permissions.configlocks, user, clientMachine);

            if (mChained == null)
                return;

            mChained.AddLockRule(orgId, repId, newRule, dryRun, trId, user, clientMachine);
        }

        public void LockExtendedItems(
            uint orgId,
            RepId repId,
            ExtendedLockRepSource lockSource,
            LockOptions lockOptions,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Locking and editing locked items are gated by repository read, the same permission
            // as reading content.
            CheckRepository(orgId, repId, Permissions.read, user, clientMachine);

            if (mChained == null)
                return;

            mChained.LockExtendedItems(orgId, repId, lockSource, lockOptions, trId, user, clientMachine);
        }

        public void EditLockedItems(
            uint orgId,
            RepId repId,
            long brId,
            LockRepItem[] items,
            Guid wkGuid,
            EditLockType editLockType,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckRepository(orgId, repId, Permissions.read, user, clientMachine);

            if (mChained == null)
                return;

            mChained.EditLockedItems(
                orgId, repId, brId, items, wkGuid, editLockType, trId, user, clientMachine);
        }

        #endregion

        #region purge

        public Guid RegisterPurgeRequest(
            uint orgId,
            RepId repId,
            List<PurgeFileTypeRequest> fileTypes,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Registering needs purge on the repository. With nothing chained, Guid.Empty is
            // returned as the id.
            CheckRepository(orgId, repId, Permissions.purge, user, clientMachine);

            if (mChained == null)
                return Guid.Empty;

            return mChained.RegisterPurgeRequest(orgId, repId, fileTypes, trId, user, clientMachine);
        }

        public bool TryUnregisterPurgeRequest(
            uint orgId, Guid purgeId, Guid trId, SEID user, string clientMachine)
        {
            // The purge id is not tied to a repository here, so the purge permission is checked on
            // the repository server instead.
            CheckRepServer(orgId, Permissions.purge, user, clientMachine);

            if (mChained == null)
                return false;

            return mChained.TryUnregisterPurgeRequest(orgId, purgeId, trId, user, clientMachine);
        }

        public PurgeReport GetPurgeReport(
            uint orgId,
            Guid purgeId,
            PurgeReportOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckRepServer(orgId, Permissions.purge, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetPurgeReport(orgId, purgeId, options, trId, user, clientMachine);
        }

        public PurgeHistoryResult GetPurgeHistory(
            uint orgId,
            int start,
            int limit,
            OrderType sort,
            PurgeHistoryOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckRepServer(orgId, Permissions.purge, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.GetPurgeHistory(
                orgId, start, limit, sort, options, trId, user, clientMachine);
        }

        public bool TryExecutePurge(
            uint orgId, Guid purgeId, Guid trId, SEID user, string clientMachine)
        {
            CheckRepServer(orgId, Permissions.purge, user, clientMachine);

            if (mChained == null)
                return false;

            return mChained.TryExecutePurge(orgId, purgeId, trId, user, clientMachine);
        }

        #endregion

        #region checkin

        public CheckinException[] TryCheckInLegacyHashSupport(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            TryCheckinSource tryCiSource,
            TryCheckinOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Only the branch is checked up front. Secured paths are reported afterwards by
            // AddSecurityExceptions instead of being thrown.
            CheckCheckinBranch(orgId, repId, brId, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return AddSecurityExceptions(
                orgId, repId, brId, changedTree, trId, user,
                mChained.TryCheckInLegacyHashSupport(
                    orgId, repId, brId, changedTree, tryCiSource, options, trId, user, clientMachine));
        }

        /// <summary>
        /// The exceptions of the tree check come with the secured paths the user could not check
        /// in.
        /// </summary>
        public CheckinException[] TryCheckIn(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            TryCheckinSource tryCiSource,
            TryCheckinOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The branch check can throw, but secured-path problems come back as entries in the
            // returned array. The caller gets them together with the chained handler's own
            // exceptions.
            CheckCheckinBranch(orgId, repId, brId, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return AddSecurityExceptions(
                orgId, repId, brId, changedTree, trId, user,
                mChained.TryCheckIn(
                    orgId, repId, brId, changedTree, tryCiSource, options, trId, user, clientMachine));
        }

        public CheckInResult CheckInLegacyHashSupport(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            CheckinSource ciSource,
            CheckinOptions options,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // For a real checkin, CheckCheckinTree checks the branch, the author and every secured
            // path before anything is forwarded.
            CheckCheckinTree(orgId, repId, brId, changedTree, author, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.CheckInLegacyHashSupport(
                orgId, repId, brId, changedTree, ciSource, options, author, trId, user, clientMachine);
        }

        public CheckInResult CheckIn(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            CheckinSource ciSource,
            CheckinOptions options,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckCheckinTree(orgId, repId, brId, changedTree, author, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.CheckIn(
                orgId, repId, brId, changedTree, ciSource, options, author, trId, user, clientMachine);
        }

        public CheckInResult CheckIn(
            uint orgId,
            RepId repId,
            long brId,
            long rootRevId,
            CheckinSource ciSource,
            CheckinOptions options,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // With only a root revision id there is no changed tree. The secured-path step is
            // skipped, leaving branch ci and, for another author, chgowner.
            CheckCheckinTree(orgId, repId, brId, null, author, trId, user, clientMachine);

            if (mChained == null)
                return null;

            return mChained.CheckIn(
                orgId, repId, brId, rootRevId, ciSource, options, author, trId, user, clientMachine);
        }

        #endregion

        /// <summary>
        /// ci on the branch, or on the repository for a shelve (branch -1). Checking in for another
        /// author needs chgowner on the repository. The secured paths in the tree are checked last.
        /// </summary>
        static void CheckCheckinTree(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // CheckCheckinBranch also rejects project repositories, so that rule holds for every
            // checkin path.
            CheckCheckinBranch(orgId, repId, brId, trId, user, clientMachine);

            // A null author counts as the user checking in for themselves, so no chgowner check is
            // made.
            if (author != null && author != user)
                CheckRepository(orgId, repId, Permissions.chgowner, user, clientMachine);

            if (changedTree == null)
                return;

            // The repository type is looked up and passed, with the branch and the tree, to the
            // organization's checker for the per-path check.
            GetCheckPermission(orgId).CheckPermission(
                orgId, repId, GetRepositoryType(orgId, repId), brId, changedTree, trId, user);
        }

        static void CheckCheckinBranch(
            uint orgId, RepId repId, long brId, Guid trId, SEID user, string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // A shelve (branch -1) has no branch, so ci is checked on the repository; the return
            // keeps the branch check from running with id -1.
            if (brId == -1)
            {
                CheckRepository(orgId, repId, Permissions.ci, user, clientMachine);
                return;
            }

            CheckObject(orgId, repId, brId, ObjectType.Branch, Permissions.ci, trId, user, clientMachine);
        }

        static CheckinException[] AddSecurityExceptions(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            Guid trId,
            SEID user,
            CheckinException[] exceptions)
        {
            // With no tree there are no paths to check, and the chained handler's exceptions are
            // returned as they are, even if null.
            if (changedTree == null)
                return exceptions;

            List<CheckinException> securityExceptions = GetCheckPermission(orgId)
                .GetCheckinSecurityExceptions(
                    orgId, repId, GetRepositoryType(orgId, repId), brId, changedTree, trId, user);

            // When the checker finds nothing, the original array is returned itself, not a copy.
            if (securityExceptions == null || securityExceptions.Count == 0)
                return exceptions;

            // The chained handler's exceptions come first. For example, two from the chained
            // handler and one security exception give an array of three; a null array from the
            // chained handler plus one security exception gives an array of one.
            List<CheckinException> result = new List<CheckinException>();
            if (exceptions != null)
                result.AddRange(exceptions);
            result.AddRange(securityExceptions);
            return result.ToArray();
        }

        static void CheckDiffChangesets(
            uint orgId,
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // A negative source id skips the source check, so only the destination is looked up.
            // For example, src -1 and dst 12 checks only changeset 12; ids of 0 or more must
            // exist.
            if (srcCsetId >= 0)
                CheckChangesetNumberRead(orgId, repId, srcCsetId, trId, user, clientMachine);

            CheckChangesetNumberRead(orgId, repId, dstCsetId, trId, user, clientMachine);
        }

        static void CheckRevisionsRead(
            uint orgId, RepId repId, long[] revIds, Guid trId, SEID user, string clientMachine)
        {
            if (revIds == null)
                return;

            foreach (long revId in revIds)
                CheckObject(orgId, repId, revId, ObjectType.Revision, Permissions.read, trId, user, clientMachine);
        }

        static ChangesetInfo CheckChangesetNumberRead(
            uint orgId, RepId repId, long csetId, Guid trId, SEID user, string clientMachine)
        {
            // Rejects project repositories, then throws CS_NOT_FOUND for an unknown number.
            // CheckChangesetRead therefore never gets null from here, and this method never
            // returns null.
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            return CheckChangesetRead(
                orgId, repId, GetExistingChangeset(orgId, repId, csetId, trId),
                trId, user, clientMachine);
        }

        /// <summary>
        /// A changeset is read through its branch; a shelve (branch -1) through its repository.
        /// </summary>
        static ChangesetInfo CheckChangesetRead(
            uint orgId,
            RepId repId,
            ChangesetInfo cset,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // A null changeset passes through, so lookups that allow a missing changeset can
            // return null instead of throwing.
            if (cset == null)
                return null;

            // Read on the repository stands in for read on the branch when the changeset is a
            // shelve.
            if (cset.BranchId == -1)
                CheckRepository(orgId, repId, Permissions.read, user, clientMachine);
            else
                CheckObject(orgId, repId, cset.BranchId, ObjectType.Branch, Permissions.read, trId, user, clientMachine);

            return cset;
        }

        static List<ChangesetInfo> FilterReadableChangesets(
            uint orgId,
            RepId repId,
            List<ChangesetInfo> csets,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (csets == null)
                return null;

            // Fetched once and reused by the lambda for every changeset in the list.
            ICheckPermission checkPermission = GetCheckPermission(orgId);

            // FindAll keeps the original order and builds a new list. Null entries and changesets
            // the user may not read are left out, and nothing is thrown for them.
            return csets.FindAll(cset => cset != null &&
                (cset.BranchId == -1
                    ? checkPermission.CheckRepositoryPermission(
                        orgId, repId, Permissions.read, user, clientMachine)
                    : checkPermission.CheckRepObjectPermission(
                        orgId, repId, cset.BranchId, Permissions.read, ObjectType.Branch,
                        trId, user, clientMachine)));
        }

        /// <summary>
        /// Query results that are repository objects keep only those the user may view; other
        /// results are returned as they are.
        /// </summary>
        static object FilterViewable(
            uint orgId, RepId repId, object queryResult, SEID user, string clientMachine)
        {
            // Only results that are non-generic IList instances can be filtered; anything else,
            // such as a single object, is returned unchanged.
            IList list = queryResult as IList;

            // RemoveAt is not allowed on read-only or fixed-size lists, so those are returned
            // unchanged.
            if (list == null || list.IsReadOnly || list.IsFixedSize)
                return queryResult;

            ICheckPermission checkPermission = GetCheckPermission(orgId);

            // The loop walks backwards so that RemoveAt does not shift the entries still to be
            // visited. In a list of three, removing index 2 and then index 1 leaves index 0 where
            // it was.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                RepObjectInfo obj = list[i] as RepObjectInfo;

                // Entries that are not repository objects are kept.
                if (obj == null)
                    continue;

                // This overload uses the object's own Owner and FIdAcl values rather than only its
                // id and type.
                if (checkPermission.CheckRepObjectPermission(
                        orgId, repId, obj.Id, obj.Owner, obj.FIdAcl, Permissions.view,
                        user, clientMachine))
                    continue;

                list.RemoveAt(i);
            }

            // The same list object is returned, so the chained handler's result is changed in
            // place.
            return list;
        }

        static TreeNode PruneTree(
            uint orgId, RepId repId, ChangesetInfo cset, string cmpath, TreeNode tree, SEID user)
        {
            // With no tree or no changeset, the tree is returned unpruned.
            if (tree == null || cset == null)
                return tree;

            return GetCheckPermission(orgId).PruneTree(
                orgId,
                repId,
                GetRepositoryType(orgId, repId),
                cset.BranchId,
                cset.ChangesetId,
                string.IsNullOrEmpty(cmpath) ? "/" : cmpath,
                tree,
                cset.Owner,
                user);
        }

        static SelectorContent PruneSelectorContent(
            uint orgId,
            RepId repId,
            SelectorContent content,
            string cmpath,
            Guid trId,
            SEID user)
        {
            if (content == null || content.Tree == null)
                return content;

            // The changeset is looked up from the number the content carries, not from anything
            // the caller passed in.
            ChangesetInfo cset = DataQueryFactory.Get().FindChangesetByNumber(
                orgId, repId, content.ChangesetId, trId);

            // The pruned tree replaces content.Tree on the same object, which is then returned.
            content.Tree = PruneTree(orgId, repId, cset, cmpath, content.Tree, user);
            return content;
        }

        static ChangesetInfo GetExistingChangeset(uint orgId, RepId repId, long csetId, Guid trId)
        {
            ChangesetInfo result = DataQueryFactory.Get().FindChangesetByNumber(
                orgId, repId, csetId, trId);

            // An unknown number becomes a CmException with the code "CS_NOT_FOUND" and the number
            // that was asked for.
            if (result == null)
                throw new CmException("CS_NOT_FOUND", csetId);

            return result;
        }

        static RepositoryType GetRepositoryType(uint orgId, RepId repId)
        {
            // Looked up on every call that needs it; nothing here caches the repository type.
            return RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId);
        }

        static void CheckObject(
            uint orgId,
            RepId repId,
            long objId,
            ObjectType type,
            Permissions permission,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // This returns as soon as the organization's checker grants the permission. Otherwise
            // ThrowSecurityAclException is called with the repository, the object id and the
            // permission name.
            if (GetCheckPermission(orgId).CheckRepObjectPermission(
                    orgId, repId, objId, permission, type, trId, user, clientMachine))
                return;

            SecurityManager.SecurityHandler.ThrowSecurityAclException(
                repId, objId, permission.ToString());
        }

        static void CheckRepository(
            uint orgId, RepId repId, Permissions permission, SEID user, string clientMachine)
        {
            if (GetCheckPermission(orgId).CheckRepositoryPermission(
                    orgId, repId, permission, user, clientMachine))
                return;

            // The exception built by NewSecurityAclException names the repository as the secured
            // object and the permission by its enum name.
            throw SecurityManager.SecurityHandler.NewSecurityAclException(
                new SOTRepository(repId), permission.ToString());
        }

        static void CheckRepServer(
            uint orgId, Permissions permission, SEID user, string clientMachine)
        {
            if (GetCheckPermission(orgId).CheckRepServerPermission(
                    orgId, permission, user, clientMachine))
                return;

            // Same as CheckRepository, but the secured object is the repository server, for
            // operations such as purge ids that have no repository.
            throw SecurityManager.SecurityHandler.NewSecurityAclException(
                new SOTRepositoryServer(), permission.ToString());
        }

        static ICheckPermission GetCheckPermission(uint orgId)
        {
            // The checker is fetched per call and per organization, so each organization gets its
            // own permission rules.
            return SecurityManager.SecurityFactory.GetCheckPermission(orgId);
        }

        static IServerBranchHandler GetBranchHandler()
        {
            // The branch handler is found by name in ServiceGarage each time a merge is
            // calculated.
            return ServiceGarage.Get().FindService<IServerBranchHandler>("BranchHandler");
        }

        static IServerAttributeHandler GetAttributeHandler()
        {
            return ServiceGarage.Get().FindService<IServerAttributeHandler>("AttributeHandler");
        }

        /// <summary>
        /// Null until Chain sets it; most public methods test it after their checks and return
        /// their default when it is still null.
        /// </summary>
        IServerItemHandler mChained;
    }
}
