/*
 * Declares lookups over a repository's stored metadata: objects are found by numeric id, Guid,
 * name or number, and results come back as info objects, arrays, lists, sets or dictionaries.
 * Every member takes an organization id. All except the trigger members also take a RepId; those
 * use a RepositoryType, a trigger type and position, or a trigger id instead. Some lookups take a
 * Guid transaction identifier. Id allocation members and conversions between Guids and numeric ids
 * sit beside the queries, and a few members return void.
 */
using System.Collections;
using System.Collections.Generic;
using Codice.CM.Common;
using System;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Replication;

namespace Codice.CM.Data
{
    /// <summary>
    /// This interface defines database queries. It separates all of our queries to their own
    /// namespace so that it is clear what query methods are available for use. All object retrieval
    /// and searching of the database should originate from this class. The database tables should be readt
    /// only through this interface. To write or update information to the database following interfaces
    /// can be used:
    /// <see cref="IBlobStore"/>
    /// <see cref="IBlockDataStore"/>
    /// </summary>
    public interface IDataQuery
    {
        // === Revision related queries

        ChildItem[] GetRevisionChildren(
            uint orgId, RepId repId, long revisionId);

        /// <summary>
        /// Resolves only the ObjectType behind a bare numeric id. Unlike its neighbouring revision
        /// lookups, it takes a transaction Guid.
        /// </summary>
        ObjectType GetObjectType(
            uint orgId, RepId repId, long Id, Guid trId);

        List<RevisionInfo> GetRevisionInfos(
            uint orgId, RepId repId, List<long> revIds);

        // === Link related queries

        LinkRealizationInfo FindLinkRealization(
            uint orgId, RepId repId, long srcId, long dstId, string linkName);

        LinkRealizationInfo FindLinkRealizationInfoByObjectId(
            uint orgId, RepId repId, long objId);

        /// <summary>
        /// Takes the same parameters as FindLinkRealization but returns a List, so one source,
        /// destination and link name can yield several realizations.
        /// </summary>
        List<LinkRealizationInfo> FindLinkRealizations(
            uint orgId, RepId repId, long srcId, long dstId, string linkName);

        List<LinkRealizationInfo> FindLinkRealizationsToObj(
            uint orgId, RepId repId,
            long dstId, string lnkName);

        LinkInfo FindLinkById(
            uint orgId, RepId repId, long linkId);

        LinkInfo FindLinkByName(
            uint orgId, RepId repId, string linkName);

        // === Changeset related queries

        ChangesetInfo FindChangesetByNumber(
            uint orgId, RepId repId, long csNumber, Guid trId);

        /// <summary>
        /// Takes an ICollection of numbers and returns one List. The signature carries no index
        /// from each input number to its result.
        /// </summary>
        List<ChangesetInfo> FindChangesetsByNumber(
            uint orgId, RepId repId, ICollection<long> csNumbers);

        ChangesetInfo FindChangesetByObjectId(
            uint orgId, RepId repId, long objId);

        // === Marker (label) related queries

        MarkerInfo FindMarkerByName(
            uint orgId, RepId repId, string markerName);

        MarkerInfo FindMarkerById(
            uint orgId, RepId repId, long markerId);

        // === Attribute related queries

        AttributeInfo GetAttributeInfo(
            uint orgId, RepId repId, string attributeName);

        /// <summary>
        /// This overload locates the attribute by numeric id with a transaction Guid, while the
        /// name-based overload above takes no Guid.
        /// </summary>
        AttributeInfo GetAttributeInfo(
            uint orgId, RepId repId, long attributeId, Guid trId);

        /// <summary>
        /// Returns the id as int, whereas the other attribute members take attributeId as long.
        /// </summary>
        int GetAttributeIdFromGuid(
            uint orgId, RepId repId, Guid attributeGuid);

        AttributeRealizationInfo GetAttributeRealizationInfo(
            uint orgId, RepId repId, long attributeRealizationId);

        AttributeRealizationInfo FindAttributeRealizationForObject(
            uint orgId, RepId repId, long attributeId, long objectId);

        /// <summary>
        /// Takes the same parameters as FindAttributeRealizationForObject but returns only the
        /// value string rather than the realization info.
        /// </summary>
        string FindAttributeRealizationValueForObject(
            uint orgId, RepId repId, long attributeId, long objectId);

        List<AttributeRealizationInfo> FindAttributeRealizationForObjects(
            uint orgId, RepId repId, List<long> objectIds);

        /// <summary>
        /// Adds an attribute name to the id-list overload above, narrowing the realizations to one
        /// attribute.
        /// </summary>
        List<AttributeRealizationInfo> FindAttributeRealizationForObjects(
            uint orgId, RepId repId, string attribute, List<long> objIds);

        List<string> GetValuesForAttribute(
            uint orgId, RepId repId, string attributeName);

        /// <summary>
        /// The result is a HashSet, so each source object id appears at most once.
        /// </summary>
        HashSet<int> GetSourceObjectIdsForAttribute(
            uint orgId, RepId repId, long attributeId);

        // === Generic Revision History
        HistoryBase[] GetRevisionHistory(
            uint orgId, RepId repId, long itemId, Guid trId);

        // === Code review related queries

        ReviewInfo GetReviewInfo(
            uint orgId, RepId repId, long id);

        CodeReviewStatus GetReviewStatus(
            uint orgId, RepId repId, long id);

        ReviewCommentInfo GetReviewCommentInfo(
            uint orgId, RepId repId, long id);

        CodeReviewCommentInfo GetCodeReviewCommentInfo(
            uint orgId, RepId repId, long id);

        List<CodeReviewerInfo> GetCodeReviewReviewers(
            uint orgId, RepId repId, long reviewId);

        List<ReviewInfo> GetCodeReviewsByTypeId(
            uint orgId, RepId repId, ObjectType type, long id);

        /// <summary>
        /// Branch ids come in as a HashSet, so duplicates collapse before the lookup.
        /// </summary>
        List<ReviewInfo> GetMergeRequestsByBranchIds(
            uint orgId, RepId repId, HashSet<long> branchIds);

        // === Branch related queries

        BranchInfo GetBranchInfo(
            uint orgId, RepId repId, long brId, Guid trId);

        /// <summary>
        /// Takes the same transaction Guid as GetBranchInfo but locates the branch by its Guid
        /// instead of its numeric id.
        /// </summary>
        BranchInfo GetBranchInfoFromGuid(
            uint orgId, RepId repId, Guid brGuid, Guid trId);

        BranchInfo GetBranchByNameAndParent(
            uint orgId, RepId repId, string branchName, long parentId);

        List<MarkerInfo> GetMarkerList(
            uint orgId, RepId repId);

        bool IsBranchEmpty(
            uint orgId, RepId repId, long brId);

        List<BranchInfo> GetBranchInfoList(
            uint orgId, RepId repId);

        int GetBranchCount(
            uint orgId, RepId repId);

        List<BranchInfo> GetChildBranches(
            uint orgId, RepId repId, long brId);

        List<LinkInfo> GetLinkList(
            uint orgId, RepId repId);

        // === Item and Revision related queries

        ItemInfo GetItemInfo(
            uint orgId, RepId repId, long itemId);

        RevisionInfo GetRevisionInfoForItemAndChangeset(
            uint orgId, RepId repId, long itemId, long csetId);

        string[] GetLastItemNames(
            uint orgId, RepId repId, long[] itemIds, Guid trId);

        /// <summary>
        /// Returns void, so no result from the query text reaches the caller through this member.
        /// </summary>
        void ExecuteRepositoryQuery(
            uint orgId, RepId repId, string query);

        // === Branch explorer related queries

        ServerBranchExplorerData GetBranchExplorer(
            uint orgId, RepId repId, DateTime start, DateTime end,
            BranchExplorerOptions options);

        // === Repository object query related

        IList GetObjectsForRepositoryQuery(
            uint orgId, RepId repId, Query query);

        long GetNextRepositoryObjectId(
            uint orgId, RepId repId);

        /// <summary>
        /// Asks for a count of ids and returns them as a List, whereas GetNextChangesetIds takes a
        /// count but returns a single long.
        /// </summary>
        List<long> GetNextRepositoryObjectIds(
            uint orgId, RepId repId, int count);

        /// <summary>
        /// Pairs with MakePersistentRepositoryObjectIdAfterBulkOperation, which takes no id and
        /// returns nothing.
        /// </summary>
        long GetNextRepositoryObjectIdForBulkOperation(
            uint orgId, RepId repId);

        void MakePersistentRepositoryObjectIdAfterBulkOperation(
            uint orgId, RepId repId);

        long GetNextChangesetId(
            uint orgId, RepId repId);

        long GetNextChangesetIds(
            uint orgId, RepId repId, int count);

        long GetNextShelveId(
            uint orgId, RepId repId);

        /// <summary>
        /// Passes a changeset id into the store and returns nothing, unlike the GetNext members,
        /// which hand ids out.
        /// </summary>
        void NotifyChangesetId(
            uint orgId, RepId repId, long changesetId);

        // === Guid and Object mapping queries

        long GetObjectIdFromGuid(
            uint orgId, RepId repId, Guid guid, ObjectType type);

        Dictionary<Guid, long> GetGuidTable(
            uint orgId, RepId repId, List<Guid> guids);

        /// <summary>
        /// Takes no Guid filter, unlike GetGuidTable, which limits the dictionary to the given
        /// Guids.
        /// </summary>
        Dictionary<Guid, long> GetFullGuidTable(
            uint orgId, RepId repId);

        Guid GetGuidFromObjectId(
            uint orgId, RepId repId, long objId, ObjectType type);

        /// <summary>
        /// Maps an array of object ids to an array of Guids. The item and revision variants below
        /// follow the same array-in, array-out shape, and only the item variant takes a transaction
        /// Guid.
        /// </summary>
        Guid[] GetGuidsFromObjectIds(
            uint orgId, RepId repId, long[] objIds);

        Guid[] GetItemGuidsFromItemIds(
            uint orgId, RepId repId, long[] itemIds, Guid trId);

        Guid[] GetRevisionGuidsFromRevisionIds(
            uint orgId, RepId repId, long[] revIds);

        // === Cset related queries

        ReplicatedChangesetInfo GetFirstChangesetOnBranch(
            uint orgId, RepId repId, Guid id);

        ReplicatedChangesetInfo[] GetReplicatedChangesetsOnBranch(
            uint orgId, RepId repId, Guid brGuid);

        MergeLink[] GetMergeLinksOnBranch(
            uint orgId, RepId repId, Guid brGuid);

        MergeLink[] GetMergeLinksOnRepository(
            uint orgId, RepId repId, DateTime from);

        ReplicatedChangesetInfo GetParentChangesetForBranch(
            uint orgId, RepId repId, Guid id);

        /// <summary>
        /// Scoped by RepositoryType rather than RepId, like the other trigger members.
        /// </summary>
        TriggerInfo[] GetAllTriggers(
            uint orgId, RepositoryType repositoryType);

        List<RevisionInfo> GetItemRevisionInfos(
            uint orgId, RepId repId, long itemId);

        TriggerInfo[] GetTriggers(
            uint orgId, EnumTriggerType type,
            EnumTriggerEventType subtype,
            RepositoryType repositoryType);

        /// <summary>
        /// Locates one trigger by type, subtype, position and repository type. The overload below
        /// locates it by triggerId alone.
        /// </summary>
        TriggerInfo GetTrigger(
            uint orgId, EnumTriggerType type,
            EnumTriggerEventType subtype, int position,
            RepositoryType repositoryType);

        List<ReplicationSourceInfo> GetReplicationSourcesForObjects(
            uint orgId, RepId repId, IList iobjids);

        TriggerInfo GetTrigger(
            uint orgId, long triggerId);

        /// <summary>
        /// Returns an int position under the same type, subtype and repository type key that
        /// GetTrigger uses.
        /// </summary>
        int GetNextTriggerPosition(
            uint orgId, EnumTriggerType type,
            EnumTriggerEventType subtype,
            RepositoryType repositoryType);

        Codice.CM.Server.MergeConnectionsData GetMergeConnections(
            uint orgId, RepId repId, MergeOptions options);

        long GetLastChangesetOnBranch(
            uint orgId, RepId repId, long brId);

        ChangesetInfo GetNewestChangesetForRepository(
            uint orgId, RepId repId);

        TreeNode GetChangesetTree(
            uint orgId, RepId repId, long csetId,
            bool bIgnoreCase, string cmpath, Guid trId);

        List<long> GetParentItemIdsFromPath(
            uint orgId, RepId repId, long csetId,
            string cmpath, bool bIgnoreCase);

        /// <summary>
        /// Takes csetId as int and returns an int, whereas GetChangesetTree takes a long id and
        /// returns a TreeNode.
        /// </summary>
        int GetChangesetTreeRevId(
            uint orgId, RepId repId, int csetId,
            bool bIgnoreCase, string cmpath, Guid trId);

        MergeChange[] GetMergeLinkChanges(
            uint orgId, RepId repId, long mergeLinkId);

        /// <summary>
        /// Takes an array of changeset ids and no case-sensitivity flag, unlike the
        /// single-changeset GetChangesetTree.
        /// </summary>
        TreeNode[] GetChangesetTrees(
            uint orgId, RepId repId, long[] csetIds,
            string cmpath, Guid trId);

        TreeNode GetChangesetTreeForRevision(uint orgId, RepId repId, long revId, Guid trId);

        // === Changeset related queries

        int GetChangesetsCount(uint orgId, RepId repId);

        bool CanDeleteChangeset(uint orgId, RepId repId, long csetId, Guid trId);

        /// <summary>
        /// Returns void, unlike CanDeleteChangeset above, so a negative outcome can surface only as
        /// an exception.
        /// </summary>
        void CheckCanDeleteChangesets(uint orgId, RepId repId, List<long> csetIds);

        // === Multi site query

        List<BranchHead> GetBranchesHead(uint orgId, RepId repId);

        /// <summary>
        /// Same as the overload above but restricted to the listed branch Guids.
        /// </summary>
        List<BranchHead> GetBranchesHead(uint orgId, RepId repId, IList<Guid> branches);

        ReplicationSourceInfo GetReplicationSourceInfo(uint orgId, RepId repId, Guid sourceGuid);

        /// <summary>
        /// Identifies the replication source by server and repository name instead of by its Guid.
        /// </summary>
        ReplicationSourceInfo GetReplicationSourceInfo(uint orgId, RepId repId, string server, string repositoryName);

        List<string> GetReplicationSourceServerNames(uint orgId, RepId repId);

        List<Guid> GetExistingCsets(uint orgId, RepId repId, List<Guid> csGuids);

        List<BranchCandidates> GetBranchesCandidates(
            uint orgId, RepId repId, List<Guid> branches, Guid excludedReplicationSource);

        /// <summary>
        /// ServerSyncBranchInfo is qualified with Codice.CM.Server because that namespace is not
        /// imported here.
        /// </summary>
        List<Codice.CM.Server.ServerSyncBranchInfo> GetSyncBranches(uint orgId, RepId repId, List<Guid> brGuids);

        List<ChangesetInfo> GetChangesets(uint orgId, RepId repId, List<Guid> csGuids);

        List<NewSyncBranchInfo> GetNewSyncBranchesInfo(
            uint orgId, RepId repId, List<Codice.CM.Server.ServerSyncBranchInfo> branches);

        List<ChangesetInfo> GetChangesetsWithoutChildrenOnBranch(
            uint orgId, RepId repId, long brId);

        RevisionMerge[] GetRevisionMerges(
            uint orgId, RepId repId, long id, ObjectType type);

        /// <summary>
        /// Adds a MergeChangeType filter to the overload above. GetRevisionMergeDatas takes the
        /// same filter but returns RevisionMergeData entries.
        /// </summary>
        RevisionMerge[] GetRevisionMerges(
            uint orgId, RepId repId, long id, ObjectType type, MergeChangeType changeType);

        List<RevisionMergeData> GetRevisionMergeDatas(
            uint orgId, RepId repId, long id, ObjectType type, MergeChangeType changeType);

        List<BranchInfo> GetBranchInfos(
            uint orgId, RepId repId, List<long> objIds, Guid trId);

        /// <summary>
        /// This overload takes branch Guids without a transaction Guid, while the overload above
        /// takes numeric ids with one.
        /// </summary>
        List<BranchInfo> GetBranchInfos(
            uint orgId, RepId repId, List<Guid> brGuids);

        List<ChangesetInfo> GetChangesets(
            uint orgId, RepId repId, List<long> objIds);

        long GetBranchIdByChangesetId(uint orgId, RepId repId, long csId);

        /// <summary>
        /// Returns a dictionary keyed by changeset id with the branch id as value. The input is a
        /// HashSet, so each key is requested once.
        /// </summary>
        Dictionary<long, long> GetBranchIdsByChangesetIds(
            uint orgId, RepId repId, HashSet<long> csIds);

        Guid GetChangesetGuidByChangesetId(uint orgId, RepId repId, long csId);

        List<string> GetExistingLabelsNames(uint orgId, RepId repId, List<string> names);

        HashSet<long> GetExistingBranches(uint orgId, RepId repId, List<long> brIds);

        List<BranchName> GetExistingBranchesNames(uint orgId, RepId repId, List<BranchName> names);

        /// <summary>
        /// Returns void and only takes the organization and repository.
        /// </summary>
        void FlushTreeCache(uint orgId, RepId repId);

        bool BranchExists(uint orgId, RepId repId, long brId);

        bool ChangesetExists(uint orgId, RepId repId, long csetId);

        /// <summary>
        /// Same check as the overload above, with the changeset given by Guid instead of numeric
        /// id.
        /// </summary>
        bool ChangesetExists(uint orgId, RepId repId, Guid csetGuid);

        SEID GetChangesetOwner(uint orgId, RepId repId, long csetId);

        string GetFullBranchName(uint orgId, RepId repId, long brId);

        ICollection<long> GetMoveCandidates(
            uint orgId, RepId repId, ChangesetInfo cset);

        List<ChangesetInfo> GetChangesetsOnBranch(uint orgId, RepId repId, long brId);

        /// <summary>
        /// The result is a HashSet, so duplicate revision ids in the input list appear once at
        /// most.
        /// </summary>
        HashSet<long> GetExistingRevisions(uint orgId, RepId repId, IList<long> revIds);

        // Files to upload
        FileToUploadInfo GetFileToUploadInfo(uint orgId, RepId repId, Guid fileToUploadId);
        List<FileToUploadInfo> GetFilesToUploadInfoOlderThan(uint orgId, RepId repId, DateTime utcDate);
        /// <summary>
        /// Returns file-to-upload info in a dictionary keyed by its Guid, while
        /// GetFilesToUploadInfoOlderThan returns a plain List.
        /// </summary>
        Dictionary<Guid, FileToUploadInfo> GetFilesToUploadInfoIndexedById(uint orgId, RepId repId, List<Guid> fileToUploadIds);

        int GetChangesetZeroObjectId(uint orgId, RepId repId);

        /// <summary>
        /// Reviewers are given as SEID values and statuses as plain ints, and the ids come back as
        /// an int array.
        /// </summary>
        int[] GetReviewIdsByReviewersAndStatus(
            uint orgId, RepId repId, SEID[] reviewers, int[] statuses
        );

        /// <summary>
        /// Follows the Try pattern: the bool reports whether the lookup succeeded, and C# requires
        /// every implementation to assign timestamp on every return path, including the false path.
        /// </summary>
        bool TryGetObjectTimestamp(uint orgId, RepId repId, Guid guid, ObjectType type, out long timestamp);
    }
}
