using System.Collections;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Merge;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.Codice.CM.Common.Tree;

namespace PlasticPipe5.Codice.CM.Interfaces
{
    /// <summary>
    /// Revision, changeset, query and merge operations, each scoped by repId.
    /// </summary>
    public interface IItemHandler
    {
        RevisionInfo GetRevisionInfo(long repId, long revisionId);

        /// <summary>
        /// Data is read in segments; the segment argument selects one of them.
        /// </summary>
        DataPacket GetObjectData(
            long repId, long objId, EnumDataType dataType, ulong segment);
        /// <summary>
        /// The three arrays are parallel, with one entry per index.
        /// </summary>
        DataPacket GetObjectsData(
            long repId, LongArray revIds, EnumDataType[] types, ULongArray segments);

        void SetObjectData(
            long repId, long objId, BaseObjectDataInfo data, ulong segment);
        /// <summary>
        /// objId, data and segment are parallel by index.
        /// </summary>
        void SetObjectsData(
            long repId, LongArray objId, BaseObjectDataInfo[] data, ULongArray segment);
        void RemoveObjectsData(
            long repId, LongArray objIds);

        ChildItem[] GetRevisionChildren(long repId, long directoryRevisionId);

        /// <summary>
        /// Returns checkin errors without committing.
        /// </summary>
        CheckinException[] TryCheckIn(
            long repId, long brId, SerializedTreeChangedNode changedTree, TryCheckinSource tryCiSource); 

        CheckInResult CheckIn(
            long repId, long brId, SerializedTreeChangedNode changedTree, CheckinSource ciSource);

        /// <summary>
        /// Checks in from an existing root revision instead of a changed tree.
        /// </summary>
        CheckInResult CheckIn(
            long repId, long brId, long rootRevId, CheckinSource ciSource);

        /// <summary>
        /// Removes items from the repository by id.
        /// </summary>
        void Obliterate(long repId, LongArray itemIds);

        HistoryBase[] GetRevisionHistory(long repId, long itemId);

        HistoryBase[] GetRevisionTree(long repId, long itemId);

        ItemInfo GetItemInfo(long repId, long itemId);

        string[] GetLastItemNames(long repId, LongArray itemIds);

        void ChangeRevisionType(long repId, long itemId, EnumRevisionType type);

        /// <summary>
        /// The time range is given in UTC ticks; stage selects the step to compute.
        /// </summary>
        object GetReleaseDiagramInfo(
            long repId, long utcStartTicks, long utcEndTicks, int stage);

        BranchExplorerData GetBranchExplorer(long repId, long utcStartTicks, long utcEndTicks);

        object ExecuteSimpleQuery(long repId, Query query);

        /// <summary>
        /// Each query runs against the repository at the same index.
        /// </summary>
        object[] ExecuteSimpleQuery(LongArray repIds, Query[] queries);

        /// <summary>
        /// Runs a query given as text.
        /// </summary>
        object ExecuteQuery(long repId, string query);

        RevisionInfo ResolveRevSpec(long repId, RevSpec spec);

        void UpdateObject(long repId, RepObjectInfo repObjInfo);

        ChangesetInfo GetChangesetInfo(long repId, long csNumber);
        ChangesetInfo GetChangesetInfo(long repId, System.Guid csGuid);
        /// <summary>
        /// Calculates the merge and returns the result; MergeTo applies it.
        /// </summary>
        MergeResult CalculateMerge(SerializedMergeSource mergeSource);

        MergeToResult MergeTo(
            SerializedMergeSource mergeSource, string comment);

        AnnotateNode GetAnnotate(RevisionInfo revInfo);

        /// <summary>
        /// Archives the listed segments to the given volume.
        /// </summary>
        void ArchiveData(long repId, ArchiveSegment[] segments, System.Guid Volume,
            string comment, string baseFileName);
        void UnarchiveData(long repId, LongArray revIds);

        /// <summary>
        /// Retrieves the first changeset on a specified branch.
        /// </summary>
        /// <param name="brId"></param>
        /// <returns></returns>
        ChangesetInfo GetFirstChangesetOnBranch(long repId, long brId);

        /// <summary>
        /// Gets the parent changeset for the first changeset of the branch
        /// </summary>
        ChangesetInfo GetParentChangesetForBranch(long repId, long brId);

        /// <summary>
        /// Retrieves the latest changeset on a Branch.
        /// </summary>
        ChangesetInfo GetLastChangesetOnBranch(long repId, long brId);

        /// <summary>
        /// cmpath limits the tree to a path; the options set recursion and whether only directories
        /// are returned.
        /// </summary>
        SerializedTreeNode GetChangesetTree(
            long repId, long csetNumber, string cmpath, TreeOptions options);

        SerializedSelectorContent GetLastChangesetTreeOnBranch(
            long repId, long brId, string cmpath, TreeOptions options);

        SerializedTreeNode GetChangesetTreeForRevision(
            long repId, long revId, TreeOptions options);

        /// <summary>
        /// Gets a tree of the addition of all changesets from UnlinkedFromBaseChangesets(for encompassedCset) to encompassedCset
        /// </summary>
        /// <param name="csetId">The encompassedCset </param>
        /// <returns>The content of the partial cherrypick changeset</returns>
        SerializedTreeNode GetPartialChangesetTree(long repId, long csetId);

        /// <summary>
        /// Retrieve a given number of new repository ids from the 
        /// Replication server.
        /// </summary>
        IList GetNewRepositoryIds(long repId, int size);

        /// <summary>
        /// Compares the object in repository repId between state of the 
        /// branches identified with ids of brSrcId and brDstId.
        /// </summary>
        /// <param name="repId">Repository identifier from where the
        /// source and the destination objects are found.</param>
        /// <param name="srcCsetId">SrcCset, can also be the CSetId in case the diff is made on 
        /// a changeset instead of a branch</param>
        /// <param name="dstCsetId">DstCset, can also be the CSetId in case the diff is made on 
        /// a changeset instead of a branch</param>
        DiffResult Diff(long repId, long srcCsetId, long dstCsetId, DiffModifiers flags);

        /// <summary>
        /// Deletes a changeset
        /// </summary>
        /// <param name="repId">Repository identifier from where the
        /// source and the destination objects are found.</param>
        /// <param name="changesetId">ChangesetId to delete</param>
        bool DeleteChangeset(long repId, long changesetId);

        /// <summary>
        /// Resets the repository date if the repository is empty.
        /// This allows to create a repository on another server, 
        /// detail a changeset, and delete it to prepare the repository for 
        /// replication tests, for instance.
        /// </summary>
        /// <param name="repId">Repository identifier</param>
        /// <param name="utcTimeTicks">Time to set if the repository is empty</param>
        void ResetRepositoryDateIfEmpty(long repId, ulong utcTimeTicks);

        /// <summary>
        /// Retrieves a list of ChangesetInfos for a given list of Changeset Guids (from replication)
        /// </summary>
        /// <param name="repId">Repository identifier</param>
        /// <param name="csets">List of changeset guids to process</param>
        /// <returns></returns>
        System.Collections.Generic.IList<ChangesetInfo> GetChangesetsInfo(long repId, System.Collections.Generic.IList<System.Guid> csets);

        /// <summary>
        /// Gets all the changesets that are heads (that is, they don't have a child in the same branch) and
        /// are not subtractively merged
        /// </summary>
        /// <param name="repId">Repository identifier</param>
        /// <param name="brId">Branch identifier</param>
        /// <returns></returns>
        System.Collections.Generic.IList<ChangesetInfo> GetNotMergedHeadsOnBranch(long repId, long brId);

        /// <summary>
        /// Retrieves all the changesets that are not linked (that is, no children in the same branch)  to the baseCsets lists.
        /// Returns all unlinked changesets using the heads list as a search base.
        /// </summary>
        /// <param name="repId">Repository identifier</param>
        /// <param name="baseCsets">List of csets from which to calculate unlinked changesets</param>
        /// <param name="heads">List of branch heads</param>
        /// <returns></returns>
        System.Collections.Generic.IList<ChangesetInfo> GetUnlinkedFromBaseChangesets(
            long repId, System.Collections.Generic.IList<long> baseCsets, System.Collections.Generic.IList<long> heads);

        /// <summary>
        /// Retrieves all the merge candidates for all changesets, starting from fromUtcTicks
        /// </summary>
        /// <param name="repId">Repository identifier</param>
        /// <param name="fromUtcTicks">UTC timestamp</param>
        /// <returns></returns>
        System.Collections.Generic.IList<MergeLink> GetMergeLinks(
            long repId, ulong fromUtcTicks);

        /// <summary>
        /// Given a serialized merge source and an itemId, retrieves a serialized tree node representing the contents of the item (if the 
        /// item is a directory, the node will also contain all the child nodes) with the merge source applied
        /// </summary>
        SerializedTreeNode GetChangesetTreeForVirtualRevision(SerializedMergeSource mergeSource, long itemId);

        /// <summary>
        /// Get the Guids of a given array of object ids
        /// </summary>
        /// <param name="repId">Repository identifier</param>
        /// <param name="objIds">Array of ids of which to get the guids</param>
        /// <returns>A Guid array of the same length as the objId array, the i-th 
        /// element of the array being the guid of the i-th element of the objIds array</returns>
        System.Guid[] GetObjectGuids(long repId, LongArray objIds);

        /// <summary>
        /// Given a repname, get the corresponding lock rule
        /// </summary>
        /// <param name="repname"></param>
        LockRule GetLockRule(string repname);

        /// <summary>
        /// changeType filters the merges; combine MergeChangeType flags or pass All.
        /// </summary>
        SerializedRevisionMerges GetRevisionMerges(long repId, long objId, ObjectType type, MergeChangeType changeType);
    }
}
