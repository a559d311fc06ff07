/*
 * Carries out the server item operations by forwarding each call to the data query and store
 * factories, or to the merge, diff, checkin, annotate, lock and purge operation classes. Some
 * paths also record usage and tracking events around the forwarded call. Most public methods
 * receive trId, user and clientMachine, and many of them pass these on to nothing. Chain stores
 * the next IServerItemHandler, and InitService registers the instance as the owner resolver of
 * repository objects. A group of internal static helpers lets other server parts reuse tree and
 * changeset lookups without an instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Annotate;
using Codice.CM.Server.Checkin;
using Codice.CM.Server.Cloaked;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.Diff;
using Codice.CM.Server.Lock;
using Codice.CM.Server.Merge;
using Codice.CM.Server.Ml;
using Codice.CM.Server.Settings;
using Codice.CM.Server.Walker;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    /// <summary>
    /// Server-side operations on items, revisions, changesets and their trees: queries, checkin,
    /// merge, diff, annotate, history, data, locks, purge and archive. The last handler of the
    /// item chain, so it works on the data as stored and leaves permissions to
    /// SecuredItemHandler.
    /// </summary>
    public class ItemHandler : IChain, IServerItemHandler, ICmService,
        SecurityManager.Owner.IGetRepObjectOwner
    {
        /// <summary>
        /// Only the first IServerItemHandler destination is stored. Later calls, and calls for
        /// other interface names, leave mChained as it is.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName == "IServerItemHandler" && mChained == null)
                mChained = (IServerItemHandler)dst;
        }

        /// <summary>
        /// Synchronized locks on the instance, so concurrent InitService calls register the owner
        /// resolver at most once, guarded by mbIsInitialized.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InitService()
        {
            if (mbIsInitialized)
                return;

            SecurityManager.SecurityFactory.RegisterGetRepObjectOwner(this);
            mbIsInitialized = true;
        }

        /// <summary>
        /// Called through the interface registered in InitService. The owner is looked up from the
        /// repository id and object id in rep; type and trId do not take part in the lookup.
        /// </summary>
        SEID SecurityManager.Owner.IGetRepObjectOwner.GetOwner(
            uint orgId, SOTRepObject rep, ObjectType type, Guid trId)
        {
            return DataQueryFactory.GetOwnerQuery().GetRepObjectOwner(orgId, rep.RepId, rep.ObjId);
        }

        /// <summary>
        /// Only clears the flag, so a later InitService registers the instance again.
        /// </summary>
        public void ShutdownService()
        {
            mbIsInitialized = false;
        }

        #region queries

        /// <summary>
        /// Runs one query against one repository and wraps changeset or marker results through
        /// ToQueryResult.
        /// </summary>
        public object ExecuteSimpleQuery(
            uint orgId, RepId repId, Query query, Guid trId, SEID user, string clientMachine)
        {
            return ToQueryResult(query,
                DataQueryFactory.Get().GetObjectsForRepositoryQuery(orgId, repId, query));
        }

        // Changesets and labels go to their callers, and through the protocol, in their
        // extended-info arrays.
        static object ToQueryResult(Query query, IList result)
        {
            // Any object type other than changeset or marker returns the list from the query
            // unchanged.
            if (query.ObjectType == EnumQueryObjectType.Changeset)
                return new ChangesetExtendedInfoArray(result);

            if (query.ObjectType == EnumQueryObjectType.Marker)
                return new MarkerExtendedInfoArray(result);

            return result;
        }

        /// <summary>
        /// Offsets count objects. Forward pages from Offset; backward takes the Limit objects
        /// before it. NextOffset is where the next page in the same direction starts, null when
        /// there is none.
        /// </summary>
        public QueryResultWithOffset ExecuteSimpleQueryWithOffsetResult(
            uint orgId,
            RepId repId,
            Query query,
            EnumQueryDirection direction,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Offset and Limit are counted in objects, not pages.
            bool bBackward = direction == EnumQueryDirection.Backward;

            // Backward paging moves the offset back by Limit before querying, clamped to 0, and
            // changes the caller's query in place. With Offset 50 and Limit 20, objects 30 to 49
            // are read. With Offset 10 and Limit 20, reading starts at 0.
            if (bBackward)
                query.Offset = query.Offset > query.Limit ? query.Offset - query.Limit : 0;

            IList result = DataQueryFactory.Get().GetObjectsForRepositoryQuery(orgId, repId, query);

            QueryResultWithOffset queryResult = new QueryResultWithOffset();
            queryResult.Result = ToQueryResult(query, result);
            queryResult.EnumQueryDirection = direction;

            // A null list from the query counts as zero objects.
            int count = result == null ? 0 : result.Count;

            // Backward: a next page exists while the new offset is above 0. For example, 30 leads
            // to a following call with Offset 30, which reads 10 to 29. Forward: a full page means
            // more may follow. For example, Offset 40 with 20 results gives NextOffset 60. A short
            // page, or a Limit of 0, leaves NextOffset null.
            if (bBackward)
                queryResult.NextOffset = query.Offset > 0 ? query.Offset : (uint?)null;
            else if (query.Limit != 0 && count >= query.Limit)
                queryResult.NextOffset = query.Offset + (uint)count;

            return queryResult;
        }

        public object[] ExecuteSimpleQuery(
            uint orgId, RepId[] repIds, Query[] queries, Guid trId, SEID user, string clientMachine)
        {
            // One result per query, at the same index.
            object[] result = new object[queries.Length];

            for (int i = 0; i < queries.Length; i++)
            {
                // queries[i] runs against repIds[i], so repIds must be at least as long as
                // queries, or indexing it throws.
                result[i] = ExecuteSimpleQuery(
                    orgId, repIds[i], queries[i], trId, user, clientMachine);
            }

            return result;
        }

        public void ExecuteQuery(
            uint orgId, RepId repId, string query, Guid trId, SEID user, string clientMachine)
        {
            // Runs a raw query string against the repository and returns nothing to the caller.
            DataQueryFactory.Get().ExecuteRepositoryQuery(orgId, repId, query);
        }

        public Guid[] GetObjectGuids(
            uint orgId, RepId repId, long[] objIds, Guid trId, SEID user, string clientMachine)
        {
            return DataQueryFactory.Get().GetGuidsFromObjectIds(orgId, repId, objIds);
        }

        public List<long> GetNewRepositoryIds(
            uint orgId, RepId repId, int size, Guid trId, SEID user, string clientMachine)
        {
            // Reserves size new object ids in the repository, for callers that create objects
            // themselves.
            return DataQueryFactory.Get().GetNextRepositoryObjectIds(orgId, repId, size);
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
            // Usage is recorded before the query runs, so it is counted even when the query
            // throws.
            ServerPartialUsage.AddBranchExplorerOperation(orgId, repId, user);

            // Both tick values are read as UTC.
            return DataQueryFactory.Get().GetBranchExplorer(
                orgId,
                repId,
                new DateTime(utcStartTicks, DateTimeKind.Utc),
                new DateTime(utcEndTicks, DateTimeKind.Utc),
                options);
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
            // The revision type enum is stored as a short.
            DataStoreFactory.Get().UpdateRevisionTypeItem(orgId, repId, itemId, (short)type);
        }

        /// <summary>
        /// The comment is the only field of an object that can change after it is created.
        /// </summary>
        public void UpdateObject(
            uint orgId,
            RepId repId,
            RepObjectInfo repObjInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Only the comment is written. Every other field of repObjInfo apart from Id is
            // ignored.
            DataStoreFactory.Get().UpdateObjectComment(
                orgId, repId, repObjInfo.Id, repObjInfo.Comment);
        }

        public RevisionInfo ResolveRevSpec(
            uint orgId, RepId repId, RevSpec spec, Guid trId, SEID user, string clientMachine)
        {
            RevisionTree revisionTree = ResolveRevisionTree(
                orgId, repId, spec, trId, user, clientMachine);

            // Null when no revision tree is resolved, or when the tree has no root node.
            if (revisionTree == null || revisionTree.Tree == null)
                return null;

            return revisionTree.Tree.RevInfo;
        }

        public RevisionInfo GetRevisionInfo(
            uint orgId, RepId repId, long revisionId, Guid trId, SEID user, string clientMachine)
        {
            // Single-id form of the batch query. A null or empty answer returns null instead of
            // throwing.
            List<RevisionInfo> result = DataQueryFactory.Get().GetRevisionInfos(
                orgId, repId, new List<long> { revisionId });

            if (result == null || result.Count == 0)
                return null;

            return result[0];
        }

        public List<RevisionInfo> GetRevisionsInfo(
            uint orgId,
            RepId repId,
            List<long> revisionIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            return DataQueryFactory.Get().GetRevisionInfos(orgId, repId, revisionIds);
        }

        public ChildItem[] GetRevisionChildren(
            uint orgId,
            RepId repId,
            long directoryRevisionId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            return DataQueryFactory.Get().GetRevisionChildren(orgId, repId, directoryRevisionId);
        }

        public ItemInfo GetItemInfo(
            uint orgId, RepId repId, long itemId, Guid trId, SEID user, string clientMachine)
        {
            return DataQueryFactory.Get().GetItemInfo(orgId, repId, itemId);
        }

        public string[] GetLastItemNames(
            uint orgId, RepId repId, long[] itemIds, Guid trId, SEID user, string clientMachine)
        {
            return DataQueryFactory.Get().GetLastItemNames(orgId, repId, itemIds, trId);
        }

        public HistoryBase[] GetRevisionHistory(
            uint orgId, RepId repId, long itemId, Guid trId, SEID user, string clientMachine)
        {
            return DataQueryFactory.Get().GetRevisionHistory(orgId, repId, itemId, trId);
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
            return DataQueryFactory.Get().GetRevisionMerges(orgId, repId, objId, type, changeType);
        }

        #endregion

        #region changesets

        public ChangesetInfo GetChangesetInfo(
            uint orgId, RepId repId, long csNumber, Guid trId, SEID user, string clientMachine)
        {
            return DataQueryFactory.Get().FindChangesetByNumber(orgId, repId, csNumber, trId);
        }

        public List<ChangesetInfo> GetChangesetsInfo(
            uint orgId,
            RepId repId,
            List<long> csNumbers,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            return DataQueryFactory.Get().FindChangesetsByNumber(orgId, repId, csNumbers);
        }

        public ChangesetInfo GetChangesetInfo(
            uint orgId, RepId repId, Guid csGuid, Guid trId, SEID user, string clientMachine)
        {
            // Single-GUID form of GetChangesets, with the same null-on-empty rule as
            // GetRevisionInfo.
            List<ChangesetInfo> result = DataQueryFactory.Get().GetChangesets(
                orgId, repId, new List<Guid> { csGuid });

            if (result == null || result.Count == 0)
                return null;

            return result[0];
        }

        public IList<ChangesetInfo> GetChangesetsInfo(
            uint orgId,
            RepId repId,
            IList<Guid> csets,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The incoming IList is copied into a List, because that is the type the query takes.
            return DataQueryFactory.Get().GetChangesets(orgId, repId, new List<Guid>(csets));
        }

        public ChangesetInfo GetFirstChangesetOnBranch(
            uint orgId, RepId repId, long brId, Guid trId, SEID user, string clientMachine)
        {
            return DoGetFirstChangesetOnBranch(orgId, repId, brId);
        }

        /// <summary>
        /// The changeset the branch starts from, on its parent branch; null for a top-level
        /// branch.
        /// </summary>
        public ChangesetInfo GetParentChangesetForBranch(
            uint orgId, RepId repId, long id, Guid trId, SEID user, string clientMachine)
        {
            IDataQuery query = DataQueryFactory.Get();

            // The branch object id is turned into its GUID, because the parent lookup is keyed by
            // GUID.
            Guid brGuid = query.GetGuidFromObjectId(orgId, repId, id, ObjectType.Branch);

            return query.GetParentChangesetForBranch(orgId, repId, brGuid);
        }

        public ChangesetInfo GetLastChangesetOnBranch(
            uint orgId, RepId repId, long brId, Guid trId, SEID user, string clientMachine)
        {
            IDataQuery query = DataQueryFactory.Get();

            // Two queries: first the id of the branch's last changeset, then its info by number.
            long csetId = query.GetLastChangesetOnBranch(orgId, repId, brId);

            return query.FindChangesetByNumber(orgId, repId, csetId, trId);
        }

        public ChangesetInfo GetNewestChangesetForRepository(
            uint orgId, RepId repId, Guid trId, SEID user, string clientMachine)
        {
            return DataQueryFactory.Get().GetNewestChangesetForRepository(orgId, repId);
        }

        public IList<ChangesetInfo> GetNotMergedHeadsOnBranch(
            uint orgId, RepId repId, long brId, Guid trId, SEID user, string clientMachine)
        {
            return DoGetNotMergedHeadsOnBranch(orgId, repId, brId);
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
            // Legacy overload that returns only changeset infos, walking all merge connections of
            // the repository with no merge options. The overload below also returns the merges the
            // walk found.
            MergeConnectionsData connections = DataQueryFactory.Get().GetMergeConnections(
                orgId, repId, (MergeOptions)0);

            IList<long> csetIds = ChangesetWalker.Find(
                connections.Changesets, connections.Links, baseCsets, heads, true);

            // The walked ids are resolved to changeset infos in a single query.
            return DataQueryFactory.Get().FindChangesetsByNumber(orgId, repId, csetIds.ToList());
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
            return DoGetUnlinkedFromBaseChangesets(orgId, repId, baseCsets, heads, options);
        }

        public IList<MergeLink> GetMergeLinks(
            uint orgId,
            RepId repId,
            ulong fromUtcTicks,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            return DataQueryFactory.Get().GetMergeLinksOnRepository(
                orgId, repId, new DateTime((long)fromUtcTicks, DateTimeKind.Utc));
        }

        public void MoveChangeset(
            uint orgId,
            RepId repId,
            long changesetId,
            long branchId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            ChangesetManager.MoveChangeset(
                orgId, repId, changesetId, branchId, trId, user, clientMachine);
        }

        public bool DeleteChangeset(
            uint orgId, RepId repId, long changesetId, Guid trId, SEID user, string clientMachine)
        {
            return ChangesetManager.DeleteChangeset(
                orgId, repId, changesetId, trId, user, clientMachine);
        }

        /// <summary>
        /// Only a repository holding nothing but changeset 0 gets its dates moved.
        /// </summary>
        public void ResetRepositoryDateIfEmpty(
            uint orgId,
            RepId repId,
            ulong utcTimeTicks,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // A count above 1 means the repository has changesets beyond the first, so its dates
            // are left alone.
            if (DataQueryFactory.Get().GetChangesetsCount(orgId, repId) > 1)
                return;

            // Ticks are read as UTC.
            RepositoryStoreFactory.Get().ResetRepositoryDate(
                orgId, repId, new DateTime((long)utcTimeTicks, DateTimeKind.Utc));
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
            return SolveChangesetTree(orgId, repId, csetNumber, cmpath, options, trId);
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
            // The full tree below cmpath is solved first, then cloaked with the client's rules and
            // mount path.
            TreeNode tree = SolveChangesetTree(orgId, repId, csetNumber, cmpath, treeOptions, trId);

            return TreeCloaker.CloakTree(
                orgId, repId, tree, cmpath, cloakedRules, mountPath, cloakedOptions, trId, user);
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
            // The tree containing the revision is fetched and then trimmed to the options.
            return AdjustTree.ForOptions(GetTreeForRevision(orgId, repId, revId, trId), options);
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
            RevisionTree revisionTree = ResolveRevisionTree(
                orgId, repId, revSpec, trId, user, clientMachine);

            // A rev spec that resolves to nothing returns null before AdjustTree is reached.
            if (revisionTree == null)
                return null;

            return AdjustTree.ForOptions(revisionTree.Tree, options);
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
            // The tree is resolved and trimmed as in GetChangesetTreeForRevisionByRevSpec, then
            // cloaked.
            TreeNode tree = GetChangesetTreeForRevisionByRevSpec(
                orgId, repId, revSpec, treeOptions, trId, user, clientMachine);

            return TreeCloaker.CloakTree(
                orgId, repId, tree, cmPath, cloakedRules, mountPath, cloakedOptions, trId, user);
        }

        public TreeNode GetPartialChangesetTree(
            uint orgId, RepId repId, long csetId, Guid trId, SEID user, string clientMachine)
        {
            return DoGetPartialChangesetTree(orgId, repId, csetId, trId);
        }

        /// <summary>
        /// The node of the item in the destination tree of the merge described by mergeSource.
        /// </summary>
        public TreeNode GetChangesetTreeForVirtualRevision(
            uint orgId,
            MergeSource mergeSource,
            long itemId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The whole merge is calculated just to obtain its destination tree.
            CalculateMergeResult mergeResult = MergeCalculator.Calculate(
                orgId, mergeSource, trId, user, clientMachine);

            if (mergeResult.DstTree == null)
                return null;

            // The item is looked up by id in that tree. A missing item gives null.
            RevisionTree revisionTree = RevisionTreeFinder.Find(mergeResult.DstTree, itemId);

            return revisionTree == null ? null : revisionTree.Tree;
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
            SelectorContent result = new SelectorContent();
            // The last changeset id is stored in the result and reused to solve the tree, so both
            // fields refer to the same changeset.
            result.ChangesetId = DataQueryFactory.Get().GetLastChangesetOnBranch(orgId, repId, brId);
            result.Tree = SolveChangesetTree(orgId, repId, result.ChangesetId, cmpath, options, trId);
            return result;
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
            SelectorContent result = GetLastChangesetTreeOnBranch(
                orgId, repId, brId, cmpath, treeOptions, trId, user, clientMachine);

            // Only the tree is replaced by its cloaked form. ChangesetId stays as it was solved.
            result.Tree = TreeCloaker.CloakTree(
                orgId, repId, result.Tree, cmpath, cloakedRules, mountPath, cloakedOptions, trId, user);

            return result;
        }

        #endregion

        #region merge

        public MergeResult CalculateMerge(
            uint orgId, MergeSource source, Guid trId, SEID user, string clientMachine)
        {
            // When source carries cloaked info, the calculation reads trees through cloaked
            // providers (see CalculateMergeFor). Only the Result part is returned.
            return CalculateMergeFor(orgId, source, trId, user, clientMachine).Result;
        }

        public CalculateMergeResult InternalCalculateMergeToForXlink(
            uint orgId, MergeSource source, Guid trId, SEID user, string clientMachine)
        {
            // Returns the whole calculation. Unlike CalculateMerge, it passes no cloaked
            // providers, even if source has cloaked info.
            return MergeCalculator.Calculate(orgId, source, trId, user, clientMachine);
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
            // Takes the same path as the encrypted variant, with null encryption settings.
            return InternalMergeToWithEncryption(
                orgId, source, comment, triggersGuid, null, trId, user, clientMachine);
        }

        /// <summary>
        /// The merge goes to the branch of the destination changeset unless the source names one.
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
            // Resolved before the calculation. It may write dstBrId back into source when source
            // had none.
            long dstBranchId = GetMergeDestinationBranch(orgId, source, trId);

            CalculateMergeResult mergeResult = MergeCalculator.Calculate(
                orgId, source, trId, user, clientMachine);

            // The merge is applied to the destination branch from the result just calculated, so
            // nothing is recalculated inside Merge.
            return Codice.CM.Server.Merge.MergeTo.Merge(
                orgId, source, dstBranchId, mergeResult, false, comment, triggersGuid,
                encryptionSettings, trId, user, clientMachine);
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
            // The destination changeset must exist, or CS_NOT_FOUND is thrown; the source is
            // passed by id. The diff covers the whole tree from "/", with excluded paths and
            // without changed trees or cloaked info.
            return DiffOperation.Diff(
                orgId, repId, srcCsetId, GetExistingChangeset(orgId, repId, dstCsetId, trId),
                null, null, "/", flags, excludedPaths, null, trId, user, clientMachine).DiffResult;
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
            // Same diff from "/", but with the client's changed trees and cloaked info passed, and
            // no excluded paths.
            return DiffOperation.Diff(
                orgId, repId, srcCsetId, GetExistingChangeset(orgId, repId, dstCsetId, trId),
                srcChangedTree, dstChangedTree, "/", flags, null, cloakedInfo,
                trId, user, clientMachine).DiffResult;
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
            // Same diff restricted to cmPath, with no excluded paths, changed trees or cloaked
            // info.
            return DiffOperation.Diff(
                orgId, repId, srcCsetId, GetExistingChangeset(orgId, repId, dstCsetId, trId),
                null, null, cmPath, flags, null, null, trId, user, clientMachine).DiffResult;
        }

        #endregion

        #region annotate

        public AnnotateNode GetAnnotate(
            uint orgId, RevisionInfo revInfo, Guid trId, SEID user, string clientMachine)
        {
            // Ancestors are read from the repository recorded in revInfo, since this method takes
            // no separate repository id.
            RevisionAncestorsDataProvider dataProvider = RevisionAncestorsDataProviderBuilder.Build(
                orgId, revInfo.RepId, revInfo.ItemId);

            return new AnnotateGraphBuilder(dataProvider).BuildAnnotateGraph(revInfo);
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
            // The provider is built for the item on the branch, and the graph is then built for
            // revId from it.
            BranchDifferencesAnnotateDataProvider dataProvider =
                BranchDifferencesAnnotateDataProvider.Build(orgId, repId, itemId, brId, trId);

            return BranchDifferencesAnnotateGraphBuilder.BuildAnnotateGraphForBranchDifferences(
                revId, brId, dataProvider);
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
            // Same two steps as the branch variant, scoped to one changeset.
            RevisionAncestorsDataProvider dataProvider =
                ChangesetDifferencesAnnotateDataProviderBuilder.Build(
                    orgId, repId, csetId, itemId, revId);

            return ChangesetDifferencesAnnotateGraphBuilder.BuildAnnotateGraphForChangesetDifferences(
                revId, csetId, dataProvider);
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
            // Single-revision form of GetObjectsData: each argument is wrapped in a one-element
            // array.
            return ObjectDataReader.GetAvailableObjectsData(
                orgId, repId, new long[] { revId }, new EnumDataType[] { dataType },
                new ulong[] { segment }, user);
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
            // revIds, types and segments are parallel arrays, one entry per revision.
            return ObjectDataReader.GetAvailableObjectsData(
                orgId, repId, revIds, types, segments, user);
        }

        public void RemoveFilesData(
            uint orgId, RepId repId, long[] revIds, Guid trId, SEID user, string clientMachine)
        {
            ObjectDataManager.RemoveFilesData(orgId, repId, revIds);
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
            // Single-revision form of SetObjectsData, wrapping each argument in a one-element
            // array.
            ObjectDataManager.SetObjectsData(
                orgId, repId, new long[] { revId }, new BaseObjectDataInfo[] { data },
                new ulong[] { segment });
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
            // revIds, datas and segments are parallel arrays.
            ObjectDataManager.SetObjectsData(orgId, repId, revIds, datas, segments);
        }

        public void SetObjectsDataPacket(
            uint orgId, RepId repId, DataPacket packet, Guid trId, SEID user, string clientMachine)
        {
            ObjectDataManager.InsertDataPacket(orgId, repId, packet, true);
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
            // The archive is tracked only after the blob store call returns, so a failed archive
            // records no event.
            DataStoreFactory.GetBlobStore().ArchiveData(
                orgId, repId, segments, volume, comment, baseFileName);

            TrackEvent.ArchiveData(orgId, repId, user);
        }

        public void UnarchiveData(
            uint orgId, RepId repId, long[] revIds, Guid trId, SEID user, string clientMachine)
        {
            // As with ArchiveData, the event is recorded only after the blob store call returns.
            DataStoreFactory.GetBlobStore().UnarchiveData(orgId, repId, revIds);

            TrackEvent.UnarchiveData(orgId, repId, user);
        }

        public List<FileWithSize> ListBindingsFiles(
            uint orgId, RepId repId, Guid trId, SEID user, string clientMachine)
        {
            // A new StoreMlBindings is built on every call from the current server configuration
            // (see GetMlBindings).
            return GetMlBindings().ListFiles(orgId, repId);
        }

        public void UploadBindingsFile(
            uint orgId,
            RepId repId,
            ObjectDataInfoWithSize file,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // A false return from WriteFile becomes a CANT_STORE_BINDINGS_FILE exception.
            if (!GetMlBindings().WriteFile(orgId, repId, file))
                throw new CmException("CANT_STORE_BINDINGS_FILE");
        }

        public DataPacket DownloadBindingsFiles(
            uint orgId,
            RepId repId,
            List<string> names,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            return GetMlBindings().ReadFiles(orgId, repId, names);
        }

        #endregion

        #region locks

        public LockRule GetLockRule(
            uint orgId, string repname, Guid trId, SEID user, string clientMachine)
        {
            // The entry is looked up by repository name and by the name of its project, which may
            // be null (see GetProjectName).
            LockRulesFile.Entry entry = StoreLockRulesService.Get().GetRepositoryLockRulesEntry(
                orgId, repname, GetProjectName(orgId, repname));

            // Null, rather than an empty rule, when neither the repository nor its project has an
            // entry.
            if (entry == null)
                return null;

            return new LockRule(entry.Rules, entry.ExcludedBranches);
        }

        /// <summary>
        /// A dry run only checks that the repository exists; the rules file is left unchanged.
        /// </summary>
        public void AddLockRule(
            uint orgId,
            RepId repId,
            string newRule,
            bool dryRun,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            RepositoryInfo repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId);

            // Existence is checked before dryRun returns, so even a dry run fails with
            // REP_DOESNT_EXIST for an unknown repository.
            if (repInfo == null)
                throw new CmException("REP_DOESNT_EXIST", repId);

            if (dryRun)
                return;

            // Rules are stored by repository name, taken from the resolved info rather than from
            // the caller.
            StoreLockRulesService.Get().AddRule(orgId, repInfo.Name, newRule);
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
            // Organization 0 yields an empty name (see GetOrganizationName). The name is used both
            // for locking and for tracking.
            string organization = GetOrganizationName(orgId);

            // The only lock option read here is FileConflict, passed on as a bool.
            LockOperations.LockExtendedItems(
                organization, orgId, repId, lockSource, trId, user,
                lockOptions.HasFlag(LockOptions.FileConflict));

            TrackEvent.TrackLock(organization, user);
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
            // The organization name is resolved by id, as in LockExtendedItems.
            LockOperations.EditLockItems(
                GetOrganizationName(orgId), orgId, repId, brId, items, wkGuid, editLockType,
                trId, user);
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
            // The id is created here and returned, so the caller can later run, report or
            // unregister the request by it.
            Guid purgeId = Guid.NewGuid();

            PurgeStoreFactory.Get().SavePurgeRequest(orgId, repId, purgeId, fileTypes, user);

            TrackEvent.TrackPurgeRequest(orgId, user);

            return purgeId;
        }

        public bool TryUnregisterPurgeRequest(
            uint orgId, Guid purgeId, Guid trId, SEID user, string clientMachine)
        {
            bool result = PurgeStoreFactory.Get().TryDeletePurge(orgId, purgeId);

            // Tracked only when a request was actually deleted.
            if (result)
                TrackEvent.TrackPurgeDelete(orgId, user);

            return result;
        }

        public PurgeReport GetPurgeReport(
            uint orgId,
            Guid purgeId,
            PurgeReportOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Tracked before the query, so a failing report still records the event.
            TrackEvent.TrackPurgeReport(orgId, user);

            return PurgeQueryFactory.Get().GetPurgeReport(orgId, purgeId, options);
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
            IPurgeQuery query = PurgeQueryFactory.Get();

            PurgeHistoryResult result = new PurgeHistoryResult();
            result.Start = start;
            result.Limit = limit;
            // Total is counted separately from the page read below, so callers can tell how far
            // start and limit are from the end.
            result.Total = query.GetPurgeCount(orgId);
            result.History = query.GetPurgeHistory(orgId, start, limit, sort, options);

            TrackEvent.TrackPurgeHistory(orgId, user);

            return result;
        }

        public bool TryExecutePurge(
            uint orgId, Guid purgeId, Guid trId, SEID user, string clientMachine)
        {
            // Runs with the current UTC time. A false result means nothing is tracked.
            bool result = PurgeStoreFactory.Get().RunPurgeRequest(
                orgId, purgeId, DateTime.UtcNow);

            if (result)
                TrackEvent.TrackPurgeRun(orgId, user);

            return result;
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
            // Legacy hash support does not change the try-checkin path: this is the same call as
            // TryCheckIn.
            return TryCheckIn(
                orgId, repId, brId, changedTree, tryCiSource, options, trId, user, clientMachine);
        }

        /// <summary>
        /// Checks the changed tree against the tree of the changeset the client loaded, without
        /// writing anything.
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
            // The server tree is read case-sensitively from the root of the changeset the client
            // loaded.
            TreeNode serverTree = DataQueryFactory.Get().GetChangesetTree(
                orgId, repId, tryCiSource.loadedChangesetId, false, "/", trId);

            // Pending merge links are optional. When they are absent, null is passed on.
            PendingMergeLink[] pendingMergeLinks = tryCiSource.pendingMergeLinks == null
                ? null
                : tryCiSource.pendingMergeLinks.Data;

            return TryCheckinOperation.Run(
                orgId, repId, brId, changedTree, serverTree,
                tryCiSource.loadedChangesetId, pendingMergeLinks, options, trId);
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
            // The two CheckIn overloads taking a changed tree differ only in this legacy-hashing
            // flag.
            return DoCheckIn(
                orgId, repId, brId, changedTree, ciSource, options, true,
                author, trId, user, clientMachine);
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
            return DoCheckIn(
                orgId, repId, brId, changedTree, ciSource, options, false,
                author, trId, user, clientMachine);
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
            // Takes a root revision id instead of a changed tree and does not pass the
            // organization settings service, but builds its result the same way.
            CheckinTreeResult ciResult = CheckinOperation.Run(
                orgId, repId, brId, rootRevId, ciSource, options, author, trId, user);

            return BuildCheckInResult(orgId, repId, brId, ciSource, ciResult, user);
        }

        static CheckInResult DoCheckIn(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            CheckinSource ciSource,
            CheckinOptions options,
            bool bUseLegacyHashingAlgorithm,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The organization settings service is fetched on every checkin and handed to the
            // operation.
            CheckinTreeResult ciResult = CheckinOperation.Run(
                orgId, repId, brId, changedTree, ciSource, options, false,
                bUseLegacyHashingAlgorithm, author, trId, user, clientMachine,
                StoreOrganizationSettingsService.Get());

            return BuildCheckInResult(orgId, repId, brId, ciSource, ciResult, user);
        }

        static CheckInResult BuildCheckInResult(
            uint orgId,
            RepId repId,
            long brId,
            CheckinSource ciSource,
            CheckinTreeResult ciResult,
            SEID user)
        {
            // Usage and the checkin event are recorded only after the checkin has completed, from
            // its revision infos.
            ServerPartialUsage.AddCheckinOperation(orgId, repId, user);
            TrackEvent.Checkin(orgId, repId, ciSource, ciResult.RevisionInfos, user);

            CheckInResult result = new CheckInResult();
            result.Tree = ciResult.ResultTree;
            result.CreatedChangesetId = ciResult.CreatedChangesetId;
            // The created changesets are queried again from the created id and branch.
            result.CreatedChangesets = CheckinOperation.GetCreatedChangesets(
                orgId, repId, brId, ciResult.CreatedChangesetId);
            return result;
        }

        #endregion

        #region static operations shared with other server parts

        /// <summary>
        /// The tree of a changeset below cmpath, trimmed to the options; null when the changeset
        /// does not exist.
        /// </summary>
        internal static TreeNode SolveChangesetTree(
            uint orgId, RepId repId, long csetId, string cmPath, TreeOptions options, Guid trId)
        {
            // A null or empty cmPath means the root. The IgnoreCase flag of options selects
            // case-insensitive path lookup.
            TreeNode tree = DataQueryFactory.Get().GetChangesetTree(
                orgId,
                repId,
                csetId,
                (options & TreeOptions.IgnoreCase) == TreeOptions.IgnoreCase,
                string.IsNullOrEmpty(cmPath) ? "/" : cmPath,
                trId);

            // The tree is then adjusted for the options, as every tree-returning method here does.
            return AdjustTree.ForOptions(tree, options);
        }

        internal static TreeNode GetTreeForRevision(uint orgId, RepId repId, long revId, Guid trId)
        {
            return DataQueryFactory.Get().GetChangesetTreeForRevision(orgId, repId, revId, trId);
        }

        /// <summary>
        /// The oldest changeset of the branch; null when the branch has none of its own.
        /// </summary>
        internal static ChangesetInfo DoGetFirstChangesetOnBranch(uint orgId, RepId repId, long brId)
        {
            List<ChangesetInfo> csets = DataQueryFactory.Get().GetChangesetsOnBranch(orgId, repId, brId);

            if (csets == null || csets.Count == 0)
                return null;

            ChangesetInfo result = csets[0];
            // The smallest ChangesetId wins, whatever the list order. For example, ids 12, 7 and 9
            // give 7.
            foreach (ChangesetInfo cset in csets)
            {
                if (cset.ChangesetId < result.ChangesetId)
                    result = cset;
            }

            return result;
        }

        /// <summary>
        /// The changesets of the branch that no other changeset continues: the branch head and any
        /// other head left behind.
        /// </summary>
        internal static List<ChangesetInfo> DoGetNotMergedHeadsOnBranch(
            uint orgId, RepId repId, long brId)
        {
            return DataQueryFactory.Get().GetChangesetsWithoutChildrenOnBranch(orgId, repId, brId);
        }

        /// <summary>
        /// Only what changed between the changeset and its parent is loaded: the nodes that did
        /// not change are left as references.
        /// </summary>
        internal static TreeNode DoGetPartialChangesetTree(
            uint orgId, RepId repId, long csetId, Guid trId)
        {
            IDataQuery query = DataQueryFactory.Get();

            ChangesetInfo cset = query.FindChangesetByNumber(orgId, repId, csetId, trId);

            // Unlike SolveChangesetTree, a missing changeset throws CS_NOT_FOUND instead of
            // returning null.
            if (cset == null)
                throw new CmException("CS_NOT_FOUND", csetId);

            TreeNode targetTree = query.GetChangesetTree(orgId, repId, csetId, false, "/", trId);

            // A changeset without parent (the root one) changed its whole tree.
            if (cset.ParentId < 0)
                return targetTree;

            // Both trees are read case-sensitively from "/", so the partial tree is built from two
            // trees read the same way.
            TreeNode parentTree = query.GetChangesetTree(orgId, repId, cset.ParentId, false, "/", trId);

            return PartialTreesBuilder.GetPartialTree(parentTree, targetTree);
        }

        internal static ChangesetWalkResult DoGetUnlinkedFromBaseChangesets(
            uint orgId,
            RepId repId,
            IList<long> baseCsets,
            IList<long> heads,
            ChangesetWalkOptions options)
        {
            MergeConnectionsData connections = DataQueryFactory.Get().GetMergeConnections(
                orgId, repId, (MergeOptions)0);

            // Unlike the legacy overload, this walk takes options and keeps the merges it finds.
            ChangesetWalker.WalkResult walk = ChangesetWalker.Find(
                connections.Changesets, connections.Links, baseCsets, heads, options);

            ChangesetWalkResult result = new ChangesetWalkResult();
            // Changeset ids from the walk are resolved to infos in a single query.
            result.Changesets = DataQueryFactory.Get().FindChangesetsByNumber(
                orgId, repId, walk.ChangesetIds);
            result.Merges = walk.Merges;
            return result;
        }

        #endregion

        static CalculateMergeResult CalculateMergeFor(
            uint orgId, MergeSource source, Guid trId, SEID user, string clientMachine)
        {
            // Without cloaked info the default providers are used. With it, both the tree provider
            // and the revision provider read from the same CloakedInfo.
            if (source.CloakedInfo == null)
                return MergeCalculator.Calculate(orgId, source, trId, user, clientMachine);

            return MergeCalculator.Calculate(
                orgId, source, trId, user, clientMachine,
                new CloakedTreeProvider(source.CloakedInfo),
                new CloakedTreeRevisionProvider(source.CloakedInfo));
        }

        static long GetMergeDestinationBranch(uint orgId, MergeSource source, Guid trId)
        {
            // -1 marks a source without a destination branch.
            if (source.dstBrId != -1)
                return source.dstBrId;

            ChangesetInfo dstCset = GetExistingChangeset(
                orgId, source.repInfo.Id, source.dstCsetId, trId);

            // Written back into source, so later uses of the same source skip the lookup.
            source.dstBrId = dstCset.BranchId;
            return dstCset.BranchId;
        }

        static RevisionTree ResolveRevisionTree(
            uint orgId, RepId repId, RevSpec spec, Guid trId, SEID user, string clientMachine)
        {
            // The changeset is resolved through the secured resolver first. A null result stops
            // before any tree is resolved.
            ChangesetInfo cset = SecuredRevisionSpecResolver.GetChangesetFromRevSpec(
                orgId, repId, spec, trId, user, clientMachine);

            if (cset == null)
                return null;

            return SecuredRevisionSpecResolver.Resolve(
                orgId, repId, spec, cset, trId, user, clientMachine);
        }

        static ChangesetInfo GetExistingChangeset(uint orgId, RepId repId, long csetId, Guid trId)
        {
            ChangesetInfo result = DataQueryFactory.Get().FindChangesetByNumber(
                orgId, repId, csetId, trId);

            // Turns a missing changeset into CS_NOT_FOUND, carrying the id, so the diff and merge
            // callers never receive null.
            if (result == null)
                throw new CmException("CS_NOT_FOUND", csetId);

            return result;
        }

        /// <summary>
        /// The project a repository belongs to, whose lock rules apply when the repository has
        /// none of its own.
        /// </summary>
        static string GetProjectName(uint orgId, string repName)
        {
            IRepositoryQuery query = RepositoryQueryFactory.Get();

            RepositoryInfo repInfo = query.GetRepositoryInfoByName(orgId, repName);
            if (repInfo == null)
                return null;

            // The root repository of the repository decides the project.
            RepositoryInfo root = query.GetRootRepositoryInfoForRepId(orgId, repInfo.Id);
            // Null when the root is not of Project type, so only the repository's own lock rules
            // are looked up.
            if (root == null || root.Type != RepositoryType.Project)
                return null;

            return root.Name;
        }

        static string GetOrganizationName(uint orgId)
        {
            // Organization 0 gets the empty string without any lookup.
            if (orgId == 0)
                return string.Empty;

            return Organizations.GetOrganizationNameFromId(Organizations.GetIfConfigured(), orgId);
        }

        static StoreMlBindings GetMlBindings()
        {
            // Both the retention in days and the size limit in MB are read fresh from
            // configuration on each call.
            ServerConf conf = ServerConf.Get();

            return new StoreMlBindings(
                conf.MaxDaysToKeepMlBindingsFiles(),
                conf.MlBindingsFilesMaxSizeInMb(),
                ServerPath.GetStorageFolder());
        }

        /// <summary>
        /// Next IServerItemHandler in the chain, set once by Chain.
        /// </summary>
        IServerItemHandler mChained;
        /// <summary>
        /// Guards InitService against registering twice, and is cleared by ShutdownService.
        /// </summary>
        bool mbIsInitialized;

        internal static readonly ILog log = LogManager.GetLogger("ItemHandler");
    }
}
