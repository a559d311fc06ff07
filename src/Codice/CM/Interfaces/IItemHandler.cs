/*
 * Declares the item-level calls a caller can make on repositories, most of them scoped by a RepId:
 * lock rules and locks, check-in, merge, diff, tree and annotate retrieval, changeset, revision
 * and item lookups, segmented object data transfer, archiving, purging, queries and bindings
 * files. Many lookups come in pairs that take either a numeric id or a Guid, or either a single
 * value or a list. Object data moves in numbered segments through matching get and set calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.Interfaces
{
    public interface IItemHandler
    {
        void AddLockRule(
            RepId repId,
            string newRule,
            bool dryRun);

        /// <summary>
        /// Each ArchiveSegment gives a revision id and a segment number, with bLast marking that
        /// revision's final segment. The whole set goes to one volume Guid together with a comment
        /// and a base file name.
        /// </summary>
        void ArchiveData(
            RepId repId,
            ArchiveSegment[] segments,
            Guid volume,
            string comment,
            string baseFileName);

        MergeResult CalculateMerge(
            MergeSource mergeSource);

        /// <summary>
        /// Expects an EnumRevisionType. Casting an EnumItemType gives a different type: for
        /// example, EnumItemType.enFile is 2, which reads here as enBinaryFile.
        /// </summary>
        void ChangeRevisionType(
            RepId repId,
            long itemId,
            EnumRevisionType type);

        /// <summary>
        /// There are two check-in overloads. This one sends a ChangedNode tree, and the next sends
        /// a root revision id instead; both target branch brId and return a CheckInResult.
        /// </summary>
        CheckInResult CheckIn(
            RepId repId,
            long brId,
            ChangedNode changedTree,
            CheckinSource ciSource,
            CheckinOptions options);

        CheckInResult CheckIn(
            RepId repId,
            long brId,
            long rootRevId,
            CheckinSource ciSource,
            CheckinOptions options);

        bool DeleteChangeset(
            RepId repId,
            long changesetId);

        /// <summary>
        /// Compares two changesets given by id. DiffWithChanges also takes a ChangedNode for each
        /// side plus MergeCloakedInfo, and SubtreeDiff also takes a cmPath.
        /// </summary>
        DiffResult Diff(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            DiffModifiers flags);

        DiffResult DiffWithChanges(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            ChangedNode srcChangedTree,
            ChangedNode dstChangedTree,
            DiffModifiers flags,
            MergeCloakedInfo cloakedInfo);

        DataPacket DownloadBindingsFiles(
            RepId repId,
            List<string> names);

        /// <summary>
        /// Returns a Guid. TryUnregisterPurgeRequest, GetPurgeReport and TryExecutePurge each refer
        /// to a request through a Guid purgeId.
        /// </summary>
        Guid RegisterPurgeRequest(
            RepId repId,
            List<PurgeFileTypeRequest> fileTypes);

        bool TryUnregisterPurgeRequest(
            Guid purgeId);

        PurgeReport GetPurgeReport(
            Guid purgeId,
            PurgeReportOptions options);

        /// <summary>
        /// start and limit are ints, and sort gives the OrderType for the returned history.
        /// </summary>
        PurgeHistoryResult GetPurgeHistory(
            int start,
            int limit,
            OrderType sort,
            PurgeHistoryOptions options);

        bool TryExecutePurge(
            Guid purgeId);

        /// <summary>
        /// ExecuteQuery returns nothing, while ExecuteSimpleQuery returns an untyped object. Its
        /// array overload takes arrays of RepIds and Queries and returns an object array.
        /// </summary>
        void ExecuteQuery(
            RepId repId,
            string query);

        object ExecuteSimpleQuery(
            RepId repId,
            Query query);

        object[] ExecuteSimpleQuery(
            RepId[] repIds,
            Query[] queries);

        AnnotateNode GetAnnotate(
            RevisionInfo revInfo);

        AnnotateNode GetAnnotateGraphForBranchDifferences(
            RepId repId,
            long brId,
            long itemId,
            long revId);

        AnnotateNode GetAnnotateGraphForChangesetDifferences(
            RepId repId,
            long csetId,
            long itemId,
            long revId);

        /// <summary>
        /// The time range is given as signed UTC ticks, from utcStartTicks to utcEndTicks.
        /// </summary>
        BranchExplorerData GetBranchExplorer(
            RepId repId,
            long utcStartTicks,
            long utcEndTicks,
            BranchExplorerOptions options);

        /// <summary>
        /// The cloaked variants add cloak rule strings, a mount path and CloakedOptions to the
        /// arguments of the plain tree requests.
        /// </summary>
        TreeNode GetChangesetCloakedTree(
            RepId repId,
            long csetNumber,
            string cmpath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions);

        TreeNode GetChangesetCloakedTreeForRevisionByRevSpec(
            RepId repId,
            RevSpec revSpec,
            string cmPath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions);

        /// <summary>
        /// Changeset lookups come by number or by Guid, singly or as a list. The Guid-list overload
        /// uses IList, while the number-list overload uses List.
        /// </summary>
        ChangesetInfo GetChangesetInfo(
            RepId repId,
            long csNumber);

        ChangesetInfo GetChangesetInfo(
            RepId repId,
            Guid csGuid);

        List<ChangesetInfo> GetChangesetsInfo(
            RepId repId,
            List<long> csNumbers);

        IList<ChangesetInfo> GetChangesetsInfo(
            RepId repId,
            IList<Guid> csets);

        TreeNode GetChangesetTree(
            RepId repId,
            long csetNumber,
            string cmpath,
            TreeOptions options);

        TreeNode GetChangesetTreeForRevision(
            RepId repId,
            long revId,
            TreeOptions options);

        TreeNode GetChangesetTreeForRevisionByRevSpec(
            RepId repId,
            RevSpec revSpec,
            TreeOptions options);

        TreeNode GetChangesetTreeForVirtualRevision(
            MergeSource mergeSource,
            long itemId);

        ChangesetInfo GetFirstChangesetOnBranch(
            RepId repId,
            long brId);

        ItemInfo GetItemInfo(
            RepId repId,
            long itemId);

        SelectorContent GetLastChangesetCloakedTreeOnBranch(
            RepId repId,
            long brId,
            string cmpath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions);

        ChangesetInfo GetLastChangesetOnBranch(
            RepId repId,
            long brId);

        SelectorContent GetLastChangesetTreeOnBranch(
            RepId repId,
            long brId,
            string cmpath,
            TreeOptions options);

        string[] GetLastItemNames(
            RepId repId,
            long[] itemIds);

        LockRule GetLockRule(
            string repname);

        /// <summary>
        /// fromUtcTicks is unsigned here, unlike the signed ticks that GetBranchExplorer takes.
        /// </summary>
        IList<MergeLink> GetMergeLinks(
            RepId repId,
            ulong fromUtcTicks);

        ChangesetInfo GetNewestChangesetForRepository(
            RepId repId);

        /// <summary>
        /// Returns a non-generic IList, so callers must cast each element themselves.
        /// </summary>
        IList GetNewRepositoryIds(
            RepId repId,
            int size);

        IList<ChangesetInfo> GetNotMergedHeadsOnBranch(
            RepId repId,
            long brId);

        /// <summary>
        /// Reads one segment of one revision's data, with EnumDataType choosing the container, such
        /// as enData, enExternal or enThumbnail. GetObjectsData fetches several pieces at once from
        /// arrays of revision ids, types and segments, and returns them in one DataPacket.
        /// </summary>
        DataPacket GetObjectData(
            RepId repId,
            long revId,
            EnumDataType dataType,
            ulong segment);

        Guid[] GetObjectGuids(
            RepId repId,
            long[] objIds);

        DataPacket GetObjectsData(
            RepId repId,
            long[] revIds,
            EnumDataType[] types,
            ulong[] segments);

        ChangesetInfo GetParentChangesetForBranch(
            RepId repId,
            long brId);

        TreeNode GetPartialChangesetTree(
            RepId repId,
            long csetId);

        ChildItem[] GetRevisionChildren(
            RepId repId,
            long directoryRevisionId);

        HistoryBase[] GetRevisionHistory(
            RepId repId,
            long itemId);

        RevisionInfo GetRevisionInfo(
            RepId repId,
            long revisionId);

        RevisionMerge[] GetRevisionMerges(
            RepId repId,
            long objId,
            ObjectType type,
            MergeChangeType changeType);

        List<RevisionInfo> GetRevisionsInfo(
            RepId repId,
            List<long> revisionIds);

        IList<ChangesetInfo> GetUnlinkedFromBaseChangesets(
            RepId repId,
            IList<long> baseCsets,
            IList<long> heads);

        List<FileWithSize> ListBindingsFiles(
            RepId repId);

        void LockExtendedItems(
            RepId repId,
            ExtendedLockRepSource lockSource,
            LockOptions options);

        void LockItems(
            RepId repId,
            LockRepSource lockSource);

        MergeToResult MergeTo(
            MergeSource mergeSource,
            string comment,
            Guid triggersGuid);

        void MoveChangeset(
            RepId repId,
            long changesetId,
            long branchId);

        void RemoveFilesData(
            RepId repId,
            long[] revIds);

        void ResetRepositoryDateIfEmpty(
            RepId repId,
            ulong utcTimeTicks);

        RevisionInfo ResolveRevSpec(
            RepId repId,
            RevSpec spec);

        /// <summary>
        /// The writes mirror the reads: one segment at a time, several through arrays, or a whole
        /// DataPacket through SetObjectsDataPacket.
        /// </summary>
        void SetObjectData(
            RepId repId,
            long revId,
            BaseObjectDataInfo data,
            ulong segment);

        void SetObjectsData(
            RepId repId,
            long[] revIds,
            BaseObjectDataInfo[] data,
            ulong[] segments);

        void SetObjectsDataPacket(
            RepId repId,
            DataPacket packet);

        DiffResult SubtreeDiff(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            string cmPath,
            DiffModifiers flags);

        /// <summary>
        /// Unlike CheckIn, it returns an array of CheckinException rather than a CheckInResult.
        /// </summary>
        CheckinException[] TryCheckIn(
            RepId repId,
            long brId,
            ChangedNode changedTree,
            TryCheckinSource tryCiSource,
            TryCheckinOptions options);

        /// <summary>
        /// Takes only revision ids, whereas ArchiveData takes per-segment ArchiveSegment entries
        /// and a volume.
        /// </summary>
        void UnarchiveData(
            RepId repId,
            long[] revIds);

        void EditLockedItems(
            RepId repId,
            long brId,
            LockRepItem[] lockItems,
            Guid wkGuid,
            EditLockType lockType);

        void UpdateObject(
            RepId repId,
            RepObjectInfo repObjInfo);

        void UploadBindingsFile(
            RepId repId,
            ObjectDataInfoWithSize file);
    }
}
