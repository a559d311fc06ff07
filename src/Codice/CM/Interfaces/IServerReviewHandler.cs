/*
 * Declares code review operations: reviews, their comments, the fields of merge requests, and
 * reviewers. Every method is scoped by organization id and RepId, and also takes a transaction
 * Guid, the caller's SEID and the client machine name. Reviews and comments are addressed by long
 * ids. Reviewers are addressed by SEID within a review id.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IServerReviewHandler : Codice.CM.Server.ICmService
    {
        ReviewInfo CreateReview(
            uint orgId,
            RepId repId,
            ReviewInfo rwInfo,
            Guid trId,
            SEID user,
            string clientMachine);

        ReviewInfo GetReviewInfo(
            uint orgId,
            RepId repId,
            long reviewId,
            Guid trId,
            SEID user,
            string clientMachine);

        void DeleteReview(
            uint orgId,
            RepId repId,
            long reviewId,
            Guid trId,
            SEID user,
            string clientMachine);

        void EditReviewTitle(
            uint orgId,
            RepId repId,
            long reviewId,
            string title,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes a long merge changeset id next to the new status.
        /// </summary>
        void EditMergeRequestStatus(
            uint orgId,
            RepId repId,
            long reviewId,
            MergeRequestStatus status,
            long mergeChangesetId,
            Guid trId,
            SEID user,
            string clientMachine);

        void EditMergeRequestDestinationBranch(
            uint orgId,
            RepId repId,
            long reviewId,
            long mergeDestinationBranchId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes a whole edited ReviewInfo and returns one. EditReviewTitle, by contrast, changes
        /// one field by id and returns nothing.
        /// </summary>
        ReviewInfo EditLegacyReview(
            uint orgId,
            RepId repId,
            ReviewInfo editedReview,
            Guid trId,
            SEID user,
            string clientMachine);

        ReviewCommentInfo CreateComment(
            uint orgId,
            RepId repId,
            ReviewCommentInfo commentInfo,
            Guid trId,
            SEID user,
            string clientMachine);

        void DeleteComment(
            uint orgId,
            RepId repId,
            long commentId,
            Guid trId,
            SEID user,
            string clientMachine);

        ReviewCommentInfo EditComment(
            uint orgId,
            RepId repId,
            ReviewCommentInfo editedComment,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns the new comment's long id, where CreateComment returns a ReviewCommentInfo. The
        /// comment is tied to a revision id, a location string and a changeset id.
        /// </summary>
        long CreateCodeReviewComment(
            uint orgId,
            RepId repId,
            long reviewId,
            string comment,
            CodeReviewCommentType type,
            long revisionId,
            string locationSpec,
            long changesetId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// A reply hangs under parentCommentId. It carries only text and a type, with no revision,
        /// location or changeset.
        /// </summary>
        long CreateCodeReviewCommentReply(
            uint orgId,
            RepId repId,
            long parentCommentId,
            string comment,
            CodeReviewCommentType type,
            Guid trId,
            SEID user,
            string clientMachine);

        void SetCodeReviewCommentAppliedInChangeset(
            uint orgId,
            RepId repId,
            long codeReviewCommentId,
            long changesetId,
            Guid trId,
            SEID user,
            string clientMachine);

        List<CodeReviewerInfo> GetReviewers(
            uint orgId,
            RepId repId,
            long reviewId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Finds the reviews attached to one object, given by its ObjectType and long id.
        /// </summary>
        List<ReviewInfo> GetReviewsByTypeId(
            uint orgId,
            RepId repId,
            ObjectType type,
            long id,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// AddReviewer and UpdateReviewer return a CodeReviewerInfo, while RemoveReviewer returns
        /// nothing.
        /// </summary>
        CodeReviewerInfo AddReviewer(
            uint orgId,
            RepId repId,
            long reviewId,
            SEID reviewer,
            Guid trId,
            SEID user,
            string clientMachine);

        void RemoveReviewer(
            uint orgId,
            RepId repId,
            long reviewId,
            SEID reviewer,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes a free-text statusChangeComment along with the new CodeReviewStatus.
        /// </summary>
        CodeReviewerInfo UpdateReviewer(
            uint orgId,
            RepId repId,
            long reviewId,
            SEID reviewer,
            CodeReviewStatus status,
            string statusChangeComment,
            Guid trId,
            SEID user,
            string clientMachine);
    }
}
