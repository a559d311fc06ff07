/*
 * Declares the code-review operations that CodeReviewsQuery implements, reading through
 * ObjectFinder and writing through the server review handler. Reviews are listed in an unpaged
 * form, a paged form and a form spanning the organization's repositories, and several members
 * return counts rather than reviews. Comments and reviewers are created, edited and removed by id
 * under a review, while replies hang from a parent comment.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Code reviews of a repository: the reviews, their comments and their reviewers. Lookups
    /// that find nothing return null.
    /// </summary>
    public interface ICodeReviewsQuery
    {
        /// <summary>
        /// Unpaged listing: CodeReviewsQuery builds one query from the dates and the
        /// CodeReviewFilter and returns every match, without merge info.
        /// </summary>
        IEnumerable<CodeReviewModel> GetAll(
            string organization,
            RepId repId,
            string repoName,
            DateTime? start,
            DateTime? end,
            CodeReviewFilter filter,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Paged listing. filterReviewerStatus is matched against the reviewers in filterReviewer,
        /// or against the caller when that list is empty, and CodeReviewsQuery returns an empty
        /// page when no review matches it.
        /// </summary>
        ModelWithOffset<CodeReviewModel> GetAll(
            string organization,
            RepId repId,
            string repoName,
            string search,
            uint nextOffset,
            uint previousOffset,
            uint limit,
            CodeReviewOrderByType orderByType,
            OrderByDirection orderByDirection,
            string[] filterOwner,
            string[] filterReviewer,
            CodeReviewStatusEnum[] filterStatus,
            CodeReviewStatusEnum[] filterReviewerStatus,
            (CodeReviewTargetTypeEnum, long)[] filterTargets,
            bool includeMergeInfo,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Spans repositories: filterRepoNames and filterProjectNames choose them, each is queried
        /// with the same limit, and the merged list is sorted and cut again to limit, so a non-zero
        /// limit bounds the whole result and not only each repository.
        /// </summary>
        IEnumerable<CodeReviewModel> GetLatestCodeReviews(
            string organization,
            uint limit,
            string[] filterOwner,
            string[] filterReviewer,
            string[] filterRepoNames,
            string[] filterProjectNames,
            CodeReviewStatusEnum[] filterStatus,
            CodeReviewStatusEnum[] filterReviewerStatus,
            CodeReviewOrderByType orderByType,
            OrderByDirection orderByDirection,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Returns one count per repository of the reviews pending for the caller, meaning under
        /// review or rework required, ordered by latest activity first.
        /// </summary>
        IEnumerable<CodeReviewCountModel> GetCodeReviewCountAssignedToMe(
            string organization,
            uint limit,
            bool filterEmptyCounts,
            SEID seid,
            PlasticMethodCall methodCall);

        (int total, int underReviewCount, int reviewedCount, int rejectedCount) GetReviewsStatusCount(
            string organization,
            RepId repId,
            string search,
            string[] filterOwner,
            string[] filterReviewer,
            CodeReviewStatusEnum[] filterStatus,
            CodeReviewStatusEnum[] filterReviewerStatus,
            (CodeReviewTargetTypeEnum, long)[] filterTargets,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Returns only a number: how many reviews of repId have the caller as a reviewer in one of
        /// reviewerStatus.
        /// </summary>
        int GetCodeReviewsAssignedToMe(
            string organization,
            RepId repId,
            CodeReviewStatusEnum[] reviewerStatus,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// includeMergeAllowed runs the merge-rule check against the main branch; the returned
        /// review also carries its comments.
        /// </summary>
        CodeReviewModel Get(
            string organization,
            RepId repId,
            string repoName,
            long codeReviewId,
            SEID seid,
            PlasticMethodCall methodCall,
            bool includeMergeAllowed,
            bool includeMergeInfo);

        /// <summary>
        /// Targets the object through a spec string in model.Object; CodeReviewsQuery returns null
        /// when the spec does not resolve, and nothing is created.
        /// </summary>
        CodeReviewModel Create(
            string organization,
            RepId repId,
            string repoName,
            CreateCodeReviewModel model,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Targets the object by id, guid or name. Here an unresolved target throws
        /// ArgumentException instead of returning null, the review starts under review, and the
        /// given reviewers are added after it exists.
        /// </summary>
        CodeReviewModel Create(
            string organization,
            RepId repId,
            string repoName,
            string title,
            string description,
            CodeReviewTargetTypeEnum targetType,
            long? targetId,
            string targetName,
            Guid? targetGuid,
            List<SEID> reviewers,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// CodeReviewsQuery applies only the title from the model.
        /// </summary>
        CodeReviewModel Update(
            string organization,
            RepId repId,
            string repoName,
            long codeReviewId,
            UpdateCodeReviewModel model,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Deletes the review given by id.
        /// </summary>
        void Remove(
            string organization,
            RepId repId,
            long codeReviewId,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Returns every comment of the review.
        /// </summary>
        IEnumerable<CodeReviewCommentModel> GetComments(
            string organization,
            RepId repId,
            long codeReviewId,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// CodeReviewsQuery rejects a null or empty comment text with ArgumentException.
        /// </summary>
        CodeReviewCommentModel CreateComment(
            string organization,
            RepId repId,
            long codeReviewId,
            CreateCodeReviewCommentModel model,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// A reply is addressed by parentCommentId, not by a review id.
        /// </summary>
        CodeReviewCommentModel CreateCommentReply(
            string organization,
            RepId repId,
            long parentCommentId,
            CreateNewCodeReviewCommentReplyModel model,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// codeReviewId must be the review that owns the comment, or CodeReviewsQuery returns null
        /// without editing.
        /// </summary>
        CodeReviewCommentModel UpdateComment(
            string organization,
            RepId repId,
            long codeReviewId,
            long codeReviewCommentId,
            string newComment,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Removes a comment by its id alone.
        /// </summary>
        void RemoveComment(
            string organization,
            RepId repId,
            long codeReviewCommentId,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Records the changeset in which the comment was applied.
        /// </summary>
        void SetCommentAppliedInChangeset(
            string organization,
            RepId repId,
            long commentId,
            long changesetId,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Returns the reviewers with their statuses.
        /// </summary>
        IEnumerable<CodeReviewerModel> GetReviewers(
            string organization,
            RepId repId,
            long codeReviewId,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// reviewer is a user or group name, as isGroup says; an unknown name throws
        /// ArgumentException in CodeReviewsQuery.
        /// </summary>
        CodeReviewerModel AddReviewer(
            string organization,
            RepId repId,
            long codeReviewId,
            string reviewer,
            bool isGroup,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Same name resolution as AddReviewer.
        /// </summary>
        void RemoveReviewer(
            string organization,
            RepId repId,
            long codeReviewId,
            string reviewer,
            bool isGroup,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Sets the reviewer's status; the name is resolved as in AddReviewer.
        /// </summary>
        CodeReviewerModel UpdateReviewer(
            string organization,
            RepId repId,
            long codeReviewId,
            string reviewer,
            bool isGroup,
            CodeReviewModel.StatusEnum status,
            SEID seid,
            PlasticMethodCall methodCall);
    }
}
