/*
 * Declares the item service, the widest interface here. It covers queries, changeset and revision
 * lookups, tree retrieval, merges, locks, purges, archiving, diffs, data transfer, check-in,
 * history and annotate. Every method ends with trId, user and clientMachine, and most take a RepId
 * after orgId; the rest are scoped by a MergeSource, a RevisionInfo, a repository name or a purge
 * Guid, or take no scope at all. Many operations come in families that differ in one parameter: a
 * single id versus a list, a long versus a Guid, a plain tree versus a cloaked tree, or a normal
 * versus a legacy-hash check-in.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.Interfaces
{
    public interface IServerItemHandler : Codice.CM.Server.ICmService
    {
        /// <summary>
        /// Takes one Query and returns an untyped object. The overload further down takes RepId and
        /// Query arrays and returns object[]. ExecuteSimpleQueryWithOffsetResult adds an
        /// EnumQueryDirection and returns a QueryResultWithOffset.
        /// </summary>
        object ExecuteSimpleQuery(
            uint orgId,
            RepId repId,
            Query query,
            Guid trId,
            SEID user,
            string clientMachine);

        QueryResultWithOffset ExecuteSimpleQueryWithOffsetResult(
            uint orgId,
            RepId repId,
            Query query,
            EnumQueryDirection direction,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Batch overload: repIds and queries are arrays passed side by side, and the result is an
        /// object[], so several queries go in one call.
        /// </summary>
        object[] ExecuteSimpleQuery(
            uint orgId,
            RepId[] repIds,
            Query[] queries,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// ChangeRevisionType and UpdateObject both return void. The first takes an item id with an
        /// EnumRevisionType, and the second takes a whole RepObjectInfo.
        /// </summary>
        void ChangeRevisionType(
            uint orgId,
            RepId repId,
            long itemId,
            EnumRevisionType type,
            Guid trId,
            SEID user,
            string clientMachine);

        void UpdateObject(
            uint orgId,
            RepId repId,
            RepObjectInfo repObjInfo,
            Guid trId,
            SEID user,
            string clientMachine);

        RevisionInfo ResolveRevSpec(
            uint orgId,
            RepId repId,
            RevSpec spec,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// GetChangesetInfo is overloaded on the key: a long csNumber here and a Guid csGuid below.
        /// GetChangesetsInfo is overloaded the same way: a List of long returns a List of
        /// ChangesetInfo, and an IList of Guid returns an IList of ChangesetInfo.
        /// </summary>
        ChangesetInfo GetChangesetInfo(
            uint orgId,
            RepId repId,
            long csNumber,
            Guid trId,
            SEID user,
            string clientMachine);

        List<ChangesetInfo> GetChangesetsInfo(
            uint orgId,
            RepId repId,
            List<long> csNumbers,
            Guid trId,
            SEID user,
            string clientMachine);

        ChangesetInfo GetChangesetInfo(
            uint orgId,
            RepId repId,
            Guid csGuid,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// CalculateMerge and InternalCalculateMergeToForXlink have the same parameters: a
        /// MergeSource and no RepId. They differ only in return type, MergeResult versus
        /// CalculateMergeResult.
        /// </summary>
        MergeResult CalculateMerge(
            uint orgId,
            MergeSource source,
            Guid trId,
            SEID user,
            string clientMachine);

        CalculateMergeResult InternalCalculateMergeToForXlink(
            uint orgId,
            MergeSource source,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// InternalMergeToWithEncryption repeats this parameter list and adds an EncryptionSettings
        /// before trId. triggersGuid is a Guid passed separately from trId.
        /// </summary>
        MergeToResult MergeTo(
            uint orgId,
            MergeSource source,
            string comment,
            Guid triggersGuid,
            Guid trId,
            SEID user,
            string clientMachine);

        MergeToResult InternalMergeToWithEncryption(
            uint orgId,
            MergeSource source,
            string comment,
            Guid triggersGuid,
            EncryptionSettings encryptionSettings,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Each cloaked variant of a tree call keeps the plain call's parameters and adds
        /// cloakedRules as a List of string, a mountPath and CloakedOptions before trId. This holds
        /// for the changeset, revision-spec and branch-head forms.
        /// </summary>
        TreeNode GetChangesetTree(
            uint orgId,
            RepId repId,
            long csetNumber,
            string cmpath,
            TreeOptions options,
            Guid trId,
            SEID user,
            string clientMachine);

        TreeNode GetChangesetCloakedTree(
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
            string clientMachine);

        /// <summary>
        /// Three changeset lookups along a branch. GetFirstChangesetOnBranch and
        /// GetLastChangesetOnBranch take brId, while GetParentChangesetForBranch takes a parameter
        /// named only id.
        /// </summary>
        ChangesetInfo GetFirstChangesetOnBranch(
            uint orgId,
            RepId repId,
            long brId,
            Guid trId,
            SEID user,
            string clientMachine);

        ChangesetInfo GetParentChangesetForBranch(
            uint orgId,
            RepId repId,
            long id,
            Guid trId,
            SEID user,
            string clientMachine);

        ChangesetInfo GetLastChangesetOnBranch(
            uint orgId,
            RepId repId,
            long brId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes only the RepId, with no branch or changeset argument.
        /// </summary>
        ChangesetInfo GetNewestChangesetForRepository(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// The tree for a revision can be requested by a long revId here or by a RevSpec in the
        /// next method. ResolveRevSpec above maps a RevSpec to a RevisionInfo.
        /// </summary>
        TreeNode GetChangesetTreeForRevision(
            uint orgId,
            RepId repId,
            long revId,
            TreeOptions options,
            Guid trId,
            SEID user,
            string clientMachine);

        TreeNode GetChangesetTreeForRevisionByRevSpec(
            uint orgId,
            RepId repId,
            RevSpec revSpec,
            TreeOptions options,
            Guid trId,
            SEID user,
            string clientMachine);

        TreeNode GetChangesetCloakedTreeForRevisionByRevSpec(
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
            string clientMachine);

        /// <summary>
        /// Takes only csetId, with no cmpath or TreeOptions, unlike GetChangesetTree.
        /// </summary>
        TreeNode GetPartialChangesetTree(
            uint orgId,
            RepId repId,
            long csetId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Scoped by a MergeSource rather than a RepId, together with an itemId.
        /// </summary>
        TreeNode GetChangesetTreeForVirtualRevision(
            uint orgId,
            MergeSource mergeSource,
            long itemId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Maps an array of long object ids to an array of Guid.
        /// </summary>
        Guid[] GetObjectGuids(
            uint orgId,
            RepId repId,
            long[] objIds,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// GetLockRule identifies the repository by a repname string, while AddLockRule and the
        /// other lock calls take a RepId. AddLockRule also has a dryRun flag.
        /// </summary>
        LockRule GetLockRule(
            uint orgId,
            string repname,
            Guid trId,
            SEID user,
            string clientMachine);

        void AddLockRule(
            uint orgId,
            RepId repId,
            string newRule,
            bool dryRun,
            Guid trId,
            SEID user,
            string clientMachine);

        void LockExtendedItems(
            uint orgId,
            RepId repId,
            ExtendedLockRepSource lockSource,
            LockOptions lockOptions,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes LockRepItem entries with a brId, a wkGuid and an EditLockType. LockExtendedItems
        /// above takes an ExtendedLockRepSource and LockOptions instead.
        /// </summary>
        void EditLockedItems(
            uint orgId,
            RepId repId,
            long brId,
            LockRepItem[] items,
            Guid wkGuid,
            EditLockType editLockType,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns a SelectorContent rather than the TreeNode that the other tree calls return.
        /// </summary>
        SelectorContent GetLastChangesetTreeOnBranch(
            uint orgId,
            RepId repId,
            long brId,
            string cmpath,
            TreeOptions options,
            Guid trId,
            SEID user,
            string clientMachine);

        SelectorContent GetLastChangesetCloakedTreeOnBranch(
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
            string clientMachine);

        List<long> GetNewRepositoryIds(
            uint orgId,
            RepId repId,
            int size,
            Guid trId,
            SEID user,
            string clientMachine);

        IList<ChangesetInfo> GetChangesetsInfo(
            uint orgId,
            RepId repId,
            IList<Guid> csets,
            Guid trId,
            SEID user,
            string clientMachine);

        IList<ChangesetInfo> GetNotMergedHeadsOnBranch(
            uint orgId,
            RepId repId,
            long brId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Two overloads. This one returns an IList of ChangesetInfo. The next adds
        /// ChangesetWalkOptions and returns a ChangesetWalkResult. Both take baseCsets and heads as
        /// IList of long.
        /// </summary>
        IList<ChangesetInfo> GetUnlinkedFromBaseChangesets(
            uint orgId,
            RepId repId,
            IList<long> baseCsets,
            IList<long> heads,
            Guid trId,
            SEID user,
            string clientMachine);

        ChangesetWalkResult GetUnlinkedFromBaseChangesets(
            uint orgId,
            RepId repId,
            IList<long> baseCsets,
            IList<long> heads,
            ChangesetWalkOptions options,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// fromUtcTicks is a ulong, while GetBranchExplorer takes its tick values as long.
        /// </summary>
        IList<MergeLink> GetMergeLinks(
            uint orgId,
            RepId repId,
            ulong fromUtcTicks,
            Guid trId,
            SEID user,
            string clientMachine);

        RevisionMerge[] GetRevisionMerges(
            uint orgId,
            RepId repId,
            long objId,
            ObjectType type,
            MergeChangeType changeType,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// The bindings files calls form a set of three. ListBindingsFiles returns FileWithSize
        /// entries, UploadBindingsFile takes one ObjectDataInfoWithSize, and DownloadBindingsFiles
        /// takes a List of names and returns one DataPacket.
        /// </summary>
        List<FileWithSize> ListBindingsFiles(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine);

        void UploadBindingsFile(
            uint orgId,
            RepId repId,
            ObjectDataInfoWithSize file,
            Guid trId,
            SEID user,
            string clientMachine);

        DataPacket DownloadBindingsFiles(
            uint orgId,
            RepId repId,
            List<string> names,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// The purge calls are keyed by the Guid this method returns. TryUnregisterPurgeRequest,
        /// GetPurgeReport and TryExecutePurge take it as purgeId with no RepId, and the two Try
        /// calls return a bool.
        /// </summary>
        Guid RegisterPurgeRequest(
            uint orgId,
            RepId repId,
            List<PurgeFileTypeRequest> fileTypes,
            Guid trId,
            SEID user,
            string clientMachine);

        bool TryUnregisterPurgeRequest(
            uint orgId,
            Guid purgeId,
            Guid trId,
            SEID user,
            string clientMachine);

        PurgeReport GetPurgeReport(
            uint orgId,
            Guid purgeId,
            PurgeReportOptions options,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Paged by start and limit with an OrderType sort. It takes neither a RepId nor a purgeId.
        /// </summary>
        PurgeHistoryResult GetPurgeHistory(
            uint orgId,
            int start,
            int limit,
            OrderType sort,
            PurgeHistoryOptions options,
            Guid trId,
            SEID user,
            string clientMachine);

        bool TryExecutePurge(
            uint orgId,
            Guid purgeId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// MoveChangeset returns void, while DeleteChangeset returns a bool.
        /// </summary>
        void MoveChangeset(
            uint orgId,
            RepId repId,
            long changesetId,
            long branchId,
            Guid trId,
            SEID user,
            string clientMachine);

        bool DeleteChangeset(
            uint orgId,
            RepId repId,
            long changesetId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes utcTimeTicks as a ulong, the same type the timed CreateBranch and CreateMarker
        /// overloads use.
        /// </summary>
        void ResetRepositoryDateIfEmpty(
            uint orgId,
            RepId repId,
            ulong utcTimeTicks,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// ArchiveData takes ArchiveSegment entries, a volume Guid, a comment and a baseFileName.
        /// UnarchiveData takes only an array of revision ids.
        /// </summary>
        void ArchiveData(
            uint orgId,
            RepId repId,
            ArchiveSegment[] segments,
            Guid volume,
            string comment,
            string baseFileName,
            Guid trId,
            SEID user,
            string clientMachine);

        void UnarchiveData(
            uint orgId,
            RepId repId,
            long[] revIds,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Diff, DiffWithChanges and SubtreeDiff each take a srcCsetId and a dstCsetId and return a
        /// DiffResult. DiffWithChanges also takes a ChangedNode tree for each side and a
        /// MergeCloakedInfo. SubtreeDiff adds a cmPath.
        /// </summary>
        DiffResult Diff(
            uint orgId,
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            DiffModifiers flags,
            DiffExcludedPaths excludedPaths,
            Guid trId,
            SEID user,
            string clientMachine);

        DiffResult DiffWithChanges(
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
            string clientMachine);

        DiffResult SubtreeDiff(
            uint orgId,
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            string cmPath,
            DiffModifiers flags,
            Guid trId,
            SEID user,
            string clientMachine);

        RevisionInfo GetRevisionInfo(
            uint orgId,
            RepId repId,
            long revisionId,
            Guid trId,
            SEID user,
            string clientMachine);

        List<RevisionInfo> GetRevisionsInfo(
            uint orgId,
            RepId repId,
            List<long> revisionIds,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Reads data for a single revision, given a revId, an EnumDataType and a ulong segment.
        /// GetObjectsData below takes the same three values as arrays and returns one DataPacket.
        /// </summary>
        DataPacket GetObjectData(
            uint orgId,
            RepId repId,
            long revId,
            EnumDataType dataType,
            ulong segment,
            Guid trId,
            SEID user,
            string clientMachine);

        DataPacket GetObjectsData(
            uint orgId,
            RepId repId,
            long[] revIds,
            EnumDataType[] types,
            ulong[] segments,
            Guid trId,
            SEID user,
            string clientMachine);

        void RemoveFilesData(
            uint orgId,
            RepId repId,
            long[] revIds,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// SetObjectData mirrors GetObjectData but takes a BaseObjectDataInfo in place of the type.
        /// SetObjectsData takes the three values as arrays, and SetObjectsDataPacket takes a whole
        /// DataPacket.
        /// </summary>
        void SetObjectData(
            uint orgId,
            RepId repId,
            long revId,
            BaseObjectDataInfo data,
            ulong segment,
            Guid trId,
            SEID user,
            string clientMachine);

        void SetObjectsData(
            uint orgId,
            RepId repId,
            long[] revIds,
            BaseObjectDataInfo[] datas,
            ulong[] segments,
            Guid trId,
            SEID user,
            string clientMachine);

        void SetObjectsDataPacket(
            uint orgId,
            RepId repId,
            DataPacket packet,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes a directory revision id and returns an array of ChildItem.
        /// </summary>
        ChildItem[] GetRevisionChildren(
            uint orgId,
            RepId repId,
            long directoryRevisionId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// TryCheckIn and its legacy-hash twin share one parameter list, with TryCheckinSource and
        /// TryCheckinOptions, and return CheckinException[]. Unlike CheckIn, they take no author.
        /// </summary>
        CheckinException[] TryCheckInLegacyHashSupport(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            TryCheckinSource tryCiSource,
            TryCheckinOptions options,
            Guid trId,
            SEID user,
            string clientMachine);

        CheckinException[] TryCheckIn(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            TryCheckinSource tryCiSource,
            TryCheckinOptions options,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes the same parameters as the CheckIn overload that follows.
        /// </summary>
        CheckInResult CheckInLegacyHashSupport(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            CheckinSource ciSource,
            CheckinOptions options,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine);

        CheckInResult CheckIn(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            CheckinSource ciSource,
            CheckinOptions options,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// CheckIn is overloaded on the tree argument: a ChangedNode changedTree in the overload
        /// above and a long rootRevId here.
        /// </summary>
        CheckInResult CheckIn(
            uint orgId,
            RepId repId,
            long brId,
            long rootRevId,
            CheckinSource ciSource,
            CheckinOptions options,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Keyed by itemId and returns an array of HistoryBase.
        /// </summary>
        HistoryBase[] GetRevisionHistory(
            uint orgId,
            RepId repId,
            long itemId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// GetAnnotate is scoped by a RevisionInfo and takes no RepId. The two graph variants take
        /// a RepId, an itemId, a revId, and either a brId or a csetId.
        /// </summary>
        AnnotateNode GetAnnotate(
            uint orgId,
            RevisionInfo revInfo,
            Guid trId,
            SEID user,
            string clientMachine);

        AnnotateNode GetAnnotateGraphForBranchDifferences(
            uint orgId,
            RepId repId,
            long brId,
            long itemId,
            long revId,
            Guid trId,
            SEID user,
            string clientMachine);

        AnnotateNode GetAnnotateGraphForChangesetDifferences(
            uint orgId,
            RepId repId,
            long csetId,
            long itemId,
            long revId,
            Guid trId,
            SEID user,
            string clientMachine);

        ItemInfo GetItemInfo(
            uint orgId,
            RepId repId,
            long itemId,
            Guid trId,
            SEID user,
            string clientMachine);

        string[] GetLastItemNames(
            uint orgId,
            RepId repId,
            long[] itemIds,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes the query as a string and returns nothing, unlike ExecuteSimpleQuery, which takes
        /// a Query and returns an object.
        /// </summary>
        void ExecuteQuery(
            uint orgId,
            RepId repId,
            string query,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// utcStartTicks and utcEndTicks give a start and an end as long ticks, and they are passed
        /// with BranchExplorerOptions.
        /// </summary>
        BranchExplorerData GetBranchExplorer(
            uint orgId,
            RepId repId,
            long utcStartTicks,
            long utcEndTicks,
            BranchExplorerOptions options,
            Guid trId,
            SEID user,
            string clientMachine);
    }
}
