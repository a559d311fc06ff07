/*
 * Declares write operations for repository metadata. Every method takes an organization id, and
 * all but the three trigger methods also take a RepId. Most creators return a long id or an info
 * object, and later calls take those ids back. An attribute must therefore exist before its
 * realizations, and a review before its comments and reviewers. Many writes also take a
 * caller-supplied Guid trId. RevisionDataType at the end gives short codes that
 * UpdateRevisionTypeItem takes.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public interface IDataStore
    {
        /// <summary>
        /// The caller supplies id, guid, aclId, replicationLogId and creation time as ulong
        /// utcTimeTicks; the stored record comes back as AttributeInfo.
        /// </summary>
        AttributeInfo CreateAttribute(
            uint orgId, RepId repId, long id, string name, string comment,
            ulong utcTimeTicks, Guid guid, long aclId, SEID owner,
            long replicationLogId, Guid trId);

        /// <summary>
        /// Matches the attribute by guid and returns its long id; by its name, a new one is created
        /// when none matches.
        /// </summary>
        long GetInternalAttributeIdFromGuidOrCreateNew(uint orgId, RepId repId, string name, Guid guid, SEID owner);

        /// <summary>
        /// The timestamp here is a long, not the ulong utcTimeTicks used by the Create methods.
        /// </summary>
        void CreateOrUpdateTimestampForInternalAttribute(
            uint orgId, RepId repId, string name, Guid guid, SEID owner, long timestamp);

        /// <summary>
        /// Keyed by the attributeId and objectId pair rather than by a realization id.
        /// </summary>
        void CreateOrUpdateValueForAttributeRealization(
            uint orgId, RepId repId, long attributeId, long objectId, string value, SEID owner, long timestamp);

        /// <summary>
        /// The returned id is what UpdateAttributeRealization and RemoveAttributeRealization take.
        /// </summary>
        long CreateAttributeRealization(
            uint orgId, RepId repId, long attrId, long srcObj, string value,
            ulong utcTimeTicks, Guid guid, SEID owner, long replicationLogId, Guid trId);

        /// <summary>
        /// Batch form for one attribute across many source objects, with no value, no per-item guid
        /// and no returned ids.
        /// </summary>
        void CreateAttributeRealizationsWithoutValues(
            uint orgId, RepId repId, long attrId, List<long> srcObjIds,
            ulong utcTimeTicks, SEID owner, Guid trId);

        void UpdateObjectComment(uint orgId, RepId repId, long objId, string newComment);

        // changeset
        long CreateChangeset(
            uint orgId, RepId repId, long csetId, string comment, long brId,
            DateTime timeStamp, long parentCset, bool bIsComplete, long rootRevId,
            Guid guid, SEID owner, Guid trId);

        // cset cached tree
        void CacheChangesetTree(uint orgId, RepId repId, long csetId, TreeNode tree);

        /// <summary>
        /// Returns BranchInfo; RenameBranch, UpdateBranchHead and DeleteBranchFull then address the
        /// branch by its brId.
        /// </summary>
        BranchInfo CreateBranch(
            uint orgId, RepId repId, long csetId, string name, long parentId, string comment,
            ulong utcTimeTicks, Guid guid, long aclId, SEID owner);

        /// <summary>
        /// Points the marker at csetId, which UpdateMarkerChangeset can change later; it takes no
        /// guid parameter, unlike CreateBranch.
        /// </summary>
        MarkerInfo CreateMarker(
            uint orgId, RepId repId, string name, long csetId, string comment,
            ulong utcTimeTicks, long aclId, SEID owner);

        void UpdateAttributeRealization(
            uint orgId, RepId repId, long attributeRealId, string newValue, DateTime modified, Guid trId);

        /// <summary>
        /// Keeps both source and destination paths, each with its directory revision id;
        /// utcTimeTicks is a long here.
        /// </summary>
        long CreateMoveRealization(
            uint orgId, RepId repId, long itemId, string srcPath, long srcDirRevId,
            string dstPath, long dstDirRevId, long utcTimeTicks, Guid guid,
            SEID owner, Guid trId);

        /// <summary>
        /// linkId refers to a link made by CreateLink; src and dst are the two object ids it joins.
        /// </summary>
        long CreateLinkRealization(
            uint orgId, RepId repId, long id, long linkId, long src, long dst,
            ulong utcTimeTicks, Guid guid, SEID owner, Guid trId);

        LinkInfo CreateLink(
            uint orgId, RepId repId, long id, string name, string comment,
            ulong utcTimeTicks, Guid guid, long aclId, SEID owner, Guid trId);

        /// <summary>
        /// Takes both int status and targetType codes and a MergeRequestStatus with a destination
        /// branch, so one record holds review and merge-request state.
        /// </summary>
        long CreateReview(
            uint orgId, RepId repId, long id, string title, long targetId, int status,
            SEID assignee, int targetType, DateTime timestamp, DateTime modified,
            long replicationLogId, Guid guid, MergeRequestStatus mergeRequestStatus,
            long mergeDestinationBranchId, SEID owner, Guid trId);

        /// <summary>
        /// The older comment form, keyed by revision and location spec; CreateCodeReviewComment
        /// adds a type, a parent comment and changeset ids.
        /// </summary>
        long CreateReviewComment(
            uint orgId, RepId repId, long reviewId, long revisionId, string locationSpec,
            string commentText, ulong utcTimeTicks, long replicationLogId,
            Guid guid, SEID owner, Guid trId);

        /// <summary>
        /// appliedInChangesetId can also be set afterwards through
        /// SetCodeReviewCommentAppliedInChangeset.
        /// </summary>
        long CreateCodeReviewComment(
            uint orgId, RepId repId, long reviewId, string commentText,
            CodeReviewCommentType type, long parentCommentId, long revisionId,
            string locationSpec, long changesetId, long appliedInChangesetId,
            ulong utcTimeTicks, long replicationLogId, Guid guid, SEID owner, Guid trId);

        /// <summary>
        /// Rewrites title, target, status and assignee in one call using int codes; the methods
        /// after it each change one field with typed values.
        /// </summary>
        void UpdateLegacyReview(
            uint orgId, RepId repId, long id, string title, long targetId, int status,
            SEID assignee, int targetType, DateTime modified, Guid trId);

        void UpdateReviewTitle(
            uint orgId, RepId repId, long id, string title, DateTime modified, Guid trId);

        void UpdateReviewStatus(
            uint orgId, RepId repId, long id, CodeReviewStatus status, DateTime modified, Guid trId);

        void UpdateMergeRequestStatus(
            uint orgId, RepId repId, long id, MergeRequestStatus status, DateTime timestamp, Guid trId);

        void UpdateMergeRequestDestinationBranch(
            uint orgId, RepId repId, long id, long mergeDestinationBranchId, DateTime timestamp, Guid trId);

        void UpdateReviewComment(
            uint orgId, RepId repId, long id, long reviewId, long revisionId,
            string locationSpec, string comment, DateTime timestamp, Guid trId);

        /// <summary>
        /// AddReviewUser, UpdateReviewUser and RemoveReviewUser all key a reviewer by reviewId plus
        /// the reviewer SEID.
        /// </summary>
        CodeReviewerInfo AddReviewUser(
            uint orgId, RepId repId, long reviewId, SEID reviewer,
            DateTime timestamp, Guid trId);

        void RemoveReviewUser(
            uint orgId, RepId repId, long reviewId, SEID reviewer,
            DateTime timestamp, Guid trId);

        CodeReviewerInfo UpdateReviewUser(
            uint orgId, RepId repId, long reviewId, SEID reviewer,
            CodeReviewStatus status, DateTime timestamp, Guid trId);

        void SetCodeReviewCommentAppliedInChangeset(
            uint orgId, RepId repId, long commentId, long changesetId, DateTime timestamp);

        void RenameAttribute(uint orgId, RepId repId, long attributeId, string newName);

        void RenameMarker(uint orgId, RepId repId, long markerId, string newName);

        /// <summary>
        /// The only method in this interface that returns bool, giving callers a result flag for
        /// the head move.
        /// </summary>
        bool UpdateBranchHead(uint orgId, RepId repId, long brId, long changesetId, Guid trId);

        void DeleteReview(uint orgId, RepId repId, long reviewId);

        void DeleteReviewComment(uint orgId, RepId repId, long reviewCommentId);

        void RenameBranch(uint orgId, RepId repId, long brId, string newName);

        void RemoveAttributeRealization(uint orgId, RepId repId, long id);

        /// <summary>
        /// Removes by attribute and source objects, unlike RemoveAttributeRealization, which takes
        /// one realization id.
        /// </summary>
        void RemoveAttributeRealizations(
            uint orgId, RepId repId, long attributeId, List<long> sourceObjectIds);

        /// <summary>
        /// Takes no attribute id, so it applies to the listed objects whatever the attribute.
        /// </summary>
        void RemoveAllAttributeRealizationsForObjectIds(
            uint orgId, RepId repId, List<long> sourceObjectIds);

        void UpdateMarkerChangeset(uint orgId, RepId repId, long markerId, long changesetId);

        /// <summary>
        /// Pairs with the bIsComplete and rootRevId parameters of CreateChangeset, letting the root
        /// revision be set after creation.
        /// </summary>
        void UpdateChangesetAsComplete(uint orgId, RepId repId, long csetObjId, long rootRevId, Guid trId);

        //triggers
        TriggerInfo SaveRepositoriesTrigger(uint orgId, TriggerInfo obj, long aclId);

        void UpdateRepositoriesTrigger(uint orgId, TriggerInfo obj);

        void DeleteRepositoriesTrigger(uint orgId, TriggerInfo triggerId);

        // delete
        void DeleteMarkerFull(uint orgId, RepId repId, long mkId);

        //replication source
        void SaveReplicationSource(uint orgId, RepId repId, ReplicationSource source);

        // attributes
        void DeleteAttributeFull(uint orgId, RepId repId, long attId);
        // end attributes

        void MoveChangeset(uint orgId, RepId repId, ChangesetInfo selectedCset, 
            ICollection<long> csetsToMove, long srcBranchHead, long dstBranchId, Guid trId);

        void DeleteBranchFull(uint orgId, RepId repId, long brId);

        void SaveReplicationLog(uint orgId, RepId repId, ReplicationLog log, Guid trId);

        /// <summary>
        /// Takes the whole ChangesetInfo, where the branch and marker deletes take only an id.
        /// </summary>
        void DeleteChangesetFull(uint orgId, RepId repId, ChangesetInfo csetInfo, Guid trId);

        /// <summary>
        /// revType is a short, the underlying type of RevisionDataType.
        /// </summary>
        void UpdateRevisionTypeItem(uint orgId, RepId repId, long itemId, short revType);

        void UpdateChildItemsForRevId(uint orgId, RepId repId, long revId, List<ChildItem> childItems);

        /// <summary>
        /// Clears the child data that UpdateChildItemsForRevId stores for a directory revision.
        /// </summary>
        void RemoveDirectoryChildrenData(uint orgId, RepId repId, long dirRevId);

        /// <summary>
        /// Returns an int revision id, not a long, for the upload identified by fileToUploadId.
        /// </summary>
        int GetRevIdOrSaveNewFileToUploadInfo(uint orgId, RepId repId, Guid fileToUploadId, long utcTimeTicks);

        void SaveFileToUploadInfo(uint orgId, RepId repId, int newRevId, 
            Guid fileToUploadId, int numSegments, long utcTimeTicks);

        /// <summary>
        /// Leaves the segment count as it is; the next variant also rewrites numSegments.
        /// </summary>
        void UpdateFileToUploadTotalSizeAndHash(
            uint orgId, RepId repId, Guid fileToUploadId, long totalSize, HashInfo hash, long utcTimeTicks);

        void UpdateFileToUploadTotalSizeAndSegmentsCountAndHash(
            uint orgId, RepId repId, Guid fileToUploadId,
            long totalSize, int numSegments, HashInfo hash, long utcTimeTicks);

        /// <summary>
        /// Marking for delete and deleting are separate calls over the same list of upload ids.
        /// </summary>
        void MarkFilesToUploadInfoAsToDelete(uint orgId, RepId repId, List<Guid> fileToUploadIds);

        void DeleteFilesToUploadInfo(uint orgId, RepId repId, List<Guid> fileToUploadIds);

        /// <summary>
        /// Saving takes two int lists; DeleteBlobReferences takes a set of object ids.
        /// </summary>
        void SaveBlobReferences(uint orgId, RepId repId, List<int> objectIds, List<int> referencedIds);

        void DeleteBlobReferences(uint orgId, RepId repId, HashSet<int> objectIds);
    }

    /// <summary>
    /// Values are explicit and not contiguous (0, 1, 5), so they should stay fixed.
    /// </summary>
    public enum RevisionDataType : short
    {
        DataInDB = 0,
        ArchivedData = 1,
        DirectoryChildren = 5
    }
}
