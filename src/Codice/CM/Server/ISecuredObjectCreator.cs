/*
 * Declares creation calls for repositories, revisions, items, triggers, changesets, attributes,
 * branches, links, markers, moves, reviews, review comments, secured paths and secured items. All
 * seventeen members take the organization id first, and fourteen take an owner SEID. Eleven take a
 * transaction id trId; CreateRepository, CreateTrigger, CreateBranch, CreateMarker,
 * CreateSecuredPath and CreateSecuredItem do not. Times come either as DateTime or as ulong
 * utcTimeTicks depending on the member, so callers convert to the form each one takes.
 */
namespace Codice.CM.Server
{
    public interface ISecuredObjectCreator
    {
        /// <summary>
        /// The only creation call that takes a Module and a parent RepId; it returns a
        /// RepositoryInfo rather than an id.
        /// </summary>
        Codice.CM.Common.RepositoryInfo CreateRepository(
            uint orgId,
            string repositoryName,
            System.Guid repGuid,
            Codice.CM.Data.Module module,
            Codice.CM.Common.RepId parentRepId,
            Codice.CM.Common.RepositoryType type,
            Codice.CM.Common.SEID owner);

        /// <summary>
        /// Bulk call that takes a list of RevisionInfo and returns nothing; like CreateItems, it
        /// takes no owner.
        /// </summary>
        void CreateRevisions(
            uint orgId,
            Codice.CM.Common.RepId repId,
            System.Collections.Generic.List<Codice.CM.Common.RevisionInfo> revisions,
            System.Guid trId);

        void CreateItems(
            uint orgId,
            Codice.CM.Common.RepId repId,
            System.Collections.Generic.List<Codice.CM.Common.ItemInfo> items,
            System.Guid trId);

        /// <summary>
        /// Takes a TriggerInfo and returns one; it is one of three members with no owner argument.
        /// </summary>
        Codice.CM.Common.TriggerInfo CreateTrigger(
            uint orgId,
            Codice.CM.Common.TriggerInfo info);

        /// <summary>
        /// Takes a csetId as input and also returns a long; the parent changeset, root revision id
        /// and completeness flag are all supplied by the caller.
        /// </summary>
        long CreateChangeset(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long csetId,
            string comment,
            long brId,
            System.DateTime timeStamp,
            long parentCset,
            bool bIsComplete,
            long rootRevId,
            System.Guid guid,
            Codice.CM.Common.SEID owner,
            System.Guid trId);

        Codice.CM.Common.AttributeInfo CreateAttribute(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string name,
            string comment,
            System.Guid guid,
            Codice.CM.Common.SEID owner,
            System.Guid trId);

        /// <summary>
        /// Refers to the attribute by attrId and the target by srcObj, with a string value, and
        /// returns nothing.
        /// </summary>
        void CreateAttributeRealization(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long attrId,
            long srcObj,
            string value,
            Codice.CM.Common.SEID owner,
            System.Guid trId);

        /// <summary>
        /// Takes its time as ulong utcTimeTicks, not DateTime, and takes no transaction id.
        /// </summary>
        Codice.CM.Common.BranchInfo CreateBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long csetId,
            string name,
            long parentId,
            System.Guid guid,
            string comment,
            ulong utcTimeTicks,
            Codice.CM.Common.SEID owner);

        Codice.CM.Common.LinkInfo CreateLink(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string name,
            string comment,
            System.Guid guid,
            Codice.CM.Common.SEID owner,
            System.Guid trId);

        /// <summary>
        /// Takes a linkId with src and dst ids and ulong ticks, and returns a long.
        /// </summary>
        long CreateLinkRealization(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long linkId,
            long src,
            long dst,
            ulong utcTimeTicks,
            Codice.CM.Common.SEID owner,
            System.Guid trId);

        /// <summary>
        /// Like CreateBranch, it takes ulong utcTimeTicks and no trId.
        /// </summary>
        Codice.CM.Common.MarkerInfo CreateMarker(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string name,
            long csetId,
            string comment,
            ulong utcTimeTicks,
            Codice.CM.Common.SEID owner);

        /// <summary>
        /// Takes source and destination paths, each with a directory revision id, plus a DateTime
        /// timestamp.
        /// </summary>
        void CreateMoveRealization(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long itemId,
            string srcPath,
            long srcDirRevId,
            string dstPath,
            long dstDirRevId,
            Codice.CM.Common.SEID owner,
            System.DateTime timestamp,
            System.Guid trId);

        /// <summary>
        /// status and targetType are plain ints, while mergeRequestStatus is a MergeRequestStatus
        /// value; assignee and owner are separate SEIDs.
        /// </summary>
        long CreateReview(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string title,
            long targetId,
            int status,
            Codice.CM.Common.SEID assignee,
            int targetType,
            System.DateTime timestamp,
            System.DateTime modified,
            Codice.CM.Common.MergeRequestStatus mergeRequestStatus,
            long mergeDestinationBranchId,
            Codice.CM.Common.SEID owner,
            System.Guid trId);

        long CreateReviewComment(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long reviewId,
            long revisionId,
            string locationSpec,
            string comment,
            Codice.CM.Common.SEID owner,
            System.Guid trId);

        /// <summary>
        /// Compared with CreateReviewComment, this adds parentCommentId, a CodeReviewCommentType, a
        /// csetId and a timestamp.
        /// </summary>
        long CreateCodeReviewComment(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long reviewId,
            long parentCommentId,
            string comment,
            Codice.CM.Common.CodeReviewCommentType type,
            long revisionId,
            string location,
            long csetId,
            System.DateTime timestamp,
            Codice.CM.Common.SEID owner,
            System.Guid trId);

        long CreateSecuredPath(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string path,
            string tag,
            Codice.CM.Common.SEID owner);

        /// <summary>
        /// brId is the only nullable parameter in the interface; CreateSecuredPath above takes a
        /// path where this takes an itemId.
        /// </summary>
        long CreateSecuredItem(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long itemId,
            long? brId,
            string tag,
            Codice.CM.Common.SEID owner);
    }
}
