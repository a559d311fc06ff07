/*
 * Adds permission checks in front of another review handler. Each handler method does nothing, or
 * returns a default, when no handler is chained. Otherwise it aborts for project repositories and
 * checks read or change permission on the review's target before forwarding the same arguments
 * unchanged. Most methods first load the stored review, or the stored comment and then its review,
 * so the check uses stored data rather than what the caller sent. CheckReviewTargetPermission maps
 * changeset targets to their branch. EditLegacyReview and UpdateReviewer add rules on who may
 * change a review's status or assignee.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;

using Codice.LogWrapper;
using SecurityManager;

namespace Codice.CM.Server
{
    /// <summary>
    /// Implements the same IServerReviewHandler interface it forwards to. Callers see the same
    /// calls, plus the extra security exceptions.
    /// </summary>
    public class SecuredReviewHandler : IChain, IServerReviewHandler, ICmService
    {
        /// <summary>
        /// Only the first handler offered under the IServerReviewHandler name is kept; later calls
        /// and other interface names are ignored. The cast throws InvalidCastException when dst
        /// does not implement IServerReviewHandler.
        /// </summary>
        public void Chain(
            object dst,
            string interfaceName)
        {
            if (interfaceName == "IServerReviewHandler" &&
                mChained == null)
            {
                mChained = (IServerReviewHandler)dst;
            }
        }

        public void InitService()
        {
            // Lifecycle calls are passed on only when the chained handler is also a service. With
            // no chained handler, or a plain handler, nothing happens.
            ICmService cmService = mChained as ICmService;
            if (cmService != null)
            {
                cmService.InitService();
            }
        }

        public void ShutdownService()
        {
            ICmService cmService = mChained as ICmService;
            if (cmService != null)
            {
                cmService.ShutdownService();
            }
        }

        public ReviewInfo CreateReview(
            uint orgId,
            RepId repId,
            ReviewInfo rwInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // With no chained handler there is nothing to secure or forward, so the call yields
            // null instead of throwing. The other operations do the same, returning null, -1 or
            // nothing.
            if (mChained == null)
                return null;

            // Rejects the operation for project repositories before any permission check or data
            // lookup happens.
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            // A new review has no stored record yet, so the target sent by the caller is checked;
            // creating needs change permission on it.
            if (!CheckReviewTargetPermission(
                orgId, repId,
                rwInfo.TargetId, rwInfo.TargetType,
                Permissions.change, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, rwInfo.TargetId, rwInfo.TargetType, Permissions.change);

            return mChained.CreateReview(orgId, repId, rwInfo, trId, user, clientMachine);
        }

        public ReviewInfo GetReviewInfo(
            uint orgId,
            RepId repId,
            long reviewId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            // The review is loaded first because its stored target decides the permission check. A
            // missing id surfaces as CANT_LOCATE_OBJECT_IN_REP.
            ReviewInfo rwInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);

            if (rwInfo == null)
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", reviewId);

            // Reading a review needs only read permission on its target.
            if (!CheckReviewTargetPermission(
                orgId, repId,
                rwInfo.TargetId, rwInfo.TargetType,
                Permissions.read, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, rwInfo.TargetId, rwInfo.TargetType, Permissions.read);

            return mChained.GetReviewInfo(orgId, repId, reviewId, trId, user, clientMachine);
        }

        public void DeleteReview(
            uint orgId,
            RepId repId,
            long reviewId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            ReviewInfo rwInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);

            if (rwInfo == null)
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", reviewId);

            // Deleting a review needs change permission on its stored target.
            if (!CheckReviewTargetPermission(orgId, repId,
                rwInfo.TargetId, rwInfo.TargetType,
                Permissions.change, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, rwInfo.TargetId, rwInfo.TargetType, Permissions.change);

            mChained.DeleteReview(orgId, repId, reviewId, trId, user, clientMachine);
        }

        /// <summary>
        /// Target checks run first. Then an edit that keeps the stored StatusId and Assignee goes
        /// straight through. Otherwise administrators and users contained on the requested assignee
        /// pass. For everyone else the outcome depends on how many reviewers are stored for the
        /// review.
        /// </summary>
        public ReviewInfo EditLegacyReview(
            uint orgId,
            RepId repId,
            ReviewInfo editedReview,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            // The stored review, not the edited copy, supplies the target to check. A caller
            // therefore cannot avoid the check by sending a different target.
            ReviewInfo currentReview = DataQueryFactory.Get().GetReviewInfo(orgId, repId, editedReview.Id);
            if (currentReview == null)
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", editedReview.Id);

            if (!CheckReviewTargetPermission(orgId, repId,
                currentReview.TargetId, currentReview.TargetType,
                Permissions.change, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, currentReview.TargetId, currentReview.TargetType, Permissions.change);

            // Retargeting needs change permission on the new target as well. For example, moving a
            // review from changeset 10 to branch 7 checks the branch of changeset 10 and then
            // branch 7.
            if ((editedReview.TargetId != currentReview.TargetId ||
                 editedReview.TargetType != currentReview.TargetType) &&
                !CheckReviewTargetPermission(orgId, repId,
                    editedReview.TargetId, editedReview.TargetType,
                    Permissions.change, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, editedReview.TargetId, editedReview.TargetType, Permissions.change);

            // An edit that leaves status and assignee as stored needs no further rights, for
            // example one that changes only other fields.
            if (IsSameAssigneeStatus(editedReview, currentReview))
                return mChained.EditLegacyReview(
                    orgId, repId, editedReview, trId, user, clientMachine);

            // Administrators may change status or assignee. If the returned review's status or
            // assignee differs from the request, the multi-reviewer error is thrown instead of
            // returning the result.
            if (SecurityManager.SecurityFactory.IsAdministrator(orgId, user))
            {
                ReviewInfo result = mChained.EditLegacyReview(
                    orgId, repId, editedReview, trId, user, clientMachine);
                if (!IsSameAssigneeStatus(editedReview, result))
                    throw BuildMultiReviewerReviewError();

                return result;
            }

            // A caller contained on the requested assignee, as the security factory judges it, may
            // change the status under the same result comparison.
            if (editedReview.Assignee != null &&
                SecurityManager.SecurityFactory.IsUserContainedOn(
                    orgId, user, editedReview.Assignee))
            {
                ReviewInfo result = mChained.EditLegacyReview(
                    orgId, repId, editedReview, trId, user, clientMachine);
                if (!IsSameAssigneeStatus(editedReview, result))
                    throw BuildMultiReviewerReviewError();

                return result;
            }

            // From here the caller is neither an administrator nor contained on the requested
            // assignee, so the stored reviewer list decides what is allowed.
            List<CodeReviewerInfo> codeReviewerInfoList = DataQueryFactory.Get().GetCodeReviewReviewers(
                orgId, repId, editedReview.Id);

            // With no stored reviewers, clearing the assignee or sending status 0 is allowed. For
            // example, Assignee null with StatusId 3 passes the first test, while an assignee with
            // StatusId 3 throws.
            if (codeReviewerInfoList.Count == 0)
            {
                if (editedReview.Assignee == null)
                    return mChained.EditLegacyReview(
                        orgId, repId, editedReview, trId, user, clientMachine);

                if (editedReview.StatusId == 0)
                    return mChained.EditLegacyReview(
                        orgId, repId, editedReview, trId, user, clientMachine);

                throw new CmSecurityException("SECURITY_CANT_UPDATE_REVIEW_STATUS");
            }

            // With exactly one stored reviewer, the same two exits apply as with none.
            if (codeReviewerInfoList.Count == 1)
            {
                if (editedReview.Assignee == null)
                    return mChained.EditLegacyReview(
                        orgId, repId, editedReview, trId, user, clientMachine);

                if (editedReview.StatusId == 0)
                    return mChained.EditLegacyReview(
                        orgId, repId, editedReview, trId, user, clientMachine);

                throw new CmSecurityException("SECURITY_CANT_UPDATE_REVIEW_STATUS");
            }

            // With two or more reviewers and a requested assignee that matches none of them, only
            // status 0 is accepted. The returned review must still match the request.
            if (!codeReviewerInfoList.Exists(
                (CodeReviewerInfo reviewer) =>
                {
                    return reviewer.Reviewer.Equals(editedReview.Assignee);
                }))
            {
                // Any nonzero status here is refused before the chained handler is called, so
                // nothing is written.
                if (editedReview.StatusId != 0)
                    throw new CmSecurityException(
                        "SECURITY_CANT_UPDATE_REVIEW_STATUS");

                ReviewInfo result = mChained.EditLegacyReview(
                    orgId, repId, editedReview, trId, user, clientMachine);
                if (!IsSameAssigneeStatus(editedReview, result))
                    throw BuildMultiReviewerReviewError();

                return result;
            }

            // The requested assignee is one of several reviewers. The caller may act only through
            // their own reviewer entry, found by comparing each stored reviewer with user.
            CodeReviewerInfo currentUserReview = codeReviewerInfoList.Find(
                (CodeReviewerInfo rev) =>
                {
                    return rev.Reviewer.Equals(user);
                });

            if (currentUserReview != null)
            {
                // SetLegacyAssignee changes the caller's object, so its Reviewers reference is
                // saved and put back after the chained call. The status comparison afterwards
                // therefore treats the caller as the assignee.
                List<CodeReviewerInfo> originalReviewers = editedReview.Reviewers;
                editedReview.SetLegacyAssignee(currentUserReview.Reviewer);
                ReviewInfo result = mChained.EditLegacyReview(
                    orgId, repId, editedReview, trId, user, clientMachine);
                editedReview.Reviewers = originalReviewers;
                if (!IsSameAssigneeStatus(editedReview, result))
                    throw BuildMultiReviewerReviewError();

                return result;
            }

            // A caller without a reviewer entry of their own cannot change status or assignee on a
            // multi-reviewer review.
            throw new CmSecurityException("SECURITY_CANT_UPDATE_REVIEW_STATUS");
        }

        public void EditReviewTitle(
            uint orgId,
            RepId repId,
            long reviewId,
            string title,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            ReviewInfo rwInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);

            if (rwInfo == null)
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", reviewId);

            if (!CheckReviewTargetPermission(orgId, repId,
                rwInfo.TargetId, rwInfo.TargetType,
                Permissions.change, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, rwInfo.TargetId, rwInfo.TargetType, Permissions.change);

            // The title is compared only after the permission check. An unchanged title still
            // needs change permission but causes no write.
            if (rwInfo.Title == title)
                return;

            mChained.EditReviewTitle(orgId, repId, reviewId, title, trId, user, clientMachine);
        }

        public void EditMergeRequestStatus(
            uint orgId,
            RepId repId,
            long reviewId,
            MergeRequestStatus status,
            long mergeChangesetId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            ReviewInfo rwInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);

            if (rwInfo == null)
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", reviewId);

            if (!CheckReviewTargetPermission(orgId, repId,
                rwInfo.TargetId, rwInfo.TargetType,
                Permissions.change, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, rwInfo.TargetId, rwInfo.TargetType, Permissions.change);

            // Only the status is compared. A call with the same status but a different
            // mergeChangesetId returns here and forwards nothing.
            if (rwInfo.MergeRequestStatus == status)
                return;

            mChained.EditMergeRequestStatus(
                orgId, repId, reviewId, status,
                mergeChangesetId, trId, user, clientMachine);
        }

        public void EditMergeRequestDestinationBranch(
            uint orgId,
            RepId repId,
            long reviewId,
            long mergeDestinationBranchId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            ReviewInfo rwInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);

            if (rwInfo == null)
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", reviewId);

            if (!CheckReviewTargetPermission(orgId, repId,
                rwInfo.TargetId, rwInfo.TargetType,
                Permissions.change, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, rwInfo.TargetId, rwInfo.TargetType, Permissions.change);

            if (rwInfo.MergeDestinationBranchId == mergeDestinationBranchId)
                return;

            // The destination branch is looked up only when the id actually changes; an unknown
            // branch id is reported as CANT_LOCATE_OBJECT_IN_REP.
            if (!DataQueryFactory.Get().BranchExists(orgId, repId, mergeDestinationBranchId))
                throw new CmException(
                    "CANT_LOCATE_OBJECT_IN_REP", mergeDestinationBranchId);

            mChained.EditMergeRequestDestinationBranch(
                orgId, repId, reviewId,
                mergeDestinationBranchId, trId, user, clientMachine);
        }

        public ReviewCommentInfo CreateComment(
            uint orgId,
            RepId repId,
            ReviewCommentInfo commentInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            // Comment rights come from the review the comment names. The ReviewId in the request
            // therefore selects which target is checked.
            ReviewInfo rwInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, commentInfo.ReviewId);

            if (rwInfo == null)
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", commentInfo.ReviewId);

            if (!CheckReviewTargetPermission(orgId, repId,
                rwInfo.TargetId, rwInfo.TargetType,
                Permissions.change, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, rwInfo.TargetId, rwInfo.TargetType, Permissions.change);

            return mChained.CreateComment(
                orgId, repId, commentInfo, trId, user, clientMachine);
        }

        public void DeleteComment(
            uint orgId,
            RepId repId,
            long commentId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            // The stored comment is loaded to find its review. A comment that no longer exists is
            // reported as COMMENT_OUT_OF_DATE rather than as not found.
            ReviewCommentInfo commentInfo =
                DataQueryFactory.Get().GetReviewCommentInfo(orgId, repId, commentId);

            if (commentInfo == null)
                throw new CmException("COMMENT_OUT_OF_DATE");

            ReviewInfo rwInfo = DataQueryFactory.Get().GetReviewInfo(
                orgId, repId, commentInfo.ReviewId);

            if (rwInfo == null)
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", commentInfo.ReviewId);

            if (!CheckReviewTargetPermission(orgId, repId,
                rwInfo.TargetId, rwInfo.TargetType,
                Permissions.change, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, rwInfo.TargetId, rwInfo.TargetType, Permissions.change);

            mChained.DeleteComment(orgId, repId, commentId, trId, user, clientMachine);
        }

        public ReviewCommentInfo EditComment(
            uint orgId,
            RepId repId,
            ReviewCommentInfo editedComment,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            // The ReviewId of the edited comment, as sent, picks the review whose target is
            // checked.
            ReviewInfo rwInfo = DataQueryFactory.Get().GetReviewInfo(
                orgId, repId, editedComment.ReviewId);

            if (rwInfo == null)
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", editedComment.ReviewId);

            if (!CheckReviewTargetPermission(orgId, repId,
                rwInfo.TargetId, rwInfo.TargetType,
                Permissions.change, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, rwInfo.TargetId, rwInfo.TargetType, Permissions.change);

            return mChained.EditComment(
                orgId, repId, editedComment, trId, user, clientMachine);
        }

        public long CreateCodeReviewComment(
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
            string clientMachine)
        {
            // This method returns a comment id, so -1 serves as the result when no handler is
            // chained.
            if (mChained == null)
                return -1;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            ReviewInfo rwInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);

            if (rwInfo == null)
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", reviewId);

            if (!CheckReviewTargetPermission(orgId, repId,
                rwInfo.TargetId, rwInfo.TargetType,
                Permissions.change, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, rwInfo.TargetId, rwInfo.TargetType, Permissions.change);

            return mChained.CreateCodeReviewComment(
                orgId, repId, reviewId, comment, type, revisionId,
                locationSpec, changesetId, trId, user, clientMachine);
        }

        public long CreateCodeReviewCommentReply(
            uint orgId,
            RepId repId,
            long parentCommentId,
            string comment,
            CodeReviewCommentType type,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return -1;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            // A reply's permission comes from its parent comment's review. A missing parent gives
            // PARENT_COMMENT_OUT_DATE.
            ReviewCommentInfo parentCommentInfo =
                DataQueryFactory.Get().GetReviewCommentInfo(orgId, repId, parentCommentId);

            if (parentCommentInfo == null)
                throw new CmException("PARENT_COMMENT_OUT_DATE", parentCommentId);

            ReviewInfo rwInfo = DataQueryFactory.Get().GetReviewInfo(
                orgId, repId, parentCommentInfo.ReviewId);

            if (rwInfo == null)
                throw new CmException(
                    "CANT_LOCATE_OBJECT_IN_REP", parentCommentInfo.ReviewId);

            if (!CheckReviewTargetPermission(orgId, repId,
                rwInfo.TargetId, rwInfo.TargetType,
                Permissions.change, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, rwInfo.TargetId, rwInfo.TargetType, Permissions.change);

            return mChained.CreateCodeReviewCommentReply(
                orgId, repId, parentCommentId,
                comment, type, trId, user, clientMachine);
        }

        public void SetCodeReviewCommentAppliedInChangeset(
            uint orgId,
            RepId repId,
            long codeReviewCommentId,
            long changesetId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            // Unlike the other operations, this one never throws here. A missing comment, a
            // missing review or a failed permission check is logged as a warning and the call
            // returns normally.
            ReviewCommentInfo commentInfo =
                DataQueryFactory.Get().GetReviewCommentInfo(orgId, repId, codeReviewCommentId);
            if (commentInfo == null)
            {
                mLog.WarnFormat(
                    "Review comment {0} doesn't exist. It cannot be set as applied in changeset {1}.",
                    codeReviewCommentId, changesetId);
                return;
            }

            ReviewInfo reviewInfo = DataQueryFactory.Get().GetReviewInfo(
                orgId, repId, commentInfo.ReviewId);

            if (reviewInfo == null)
            {
                mLog.WarnFormat(
                    "Review {0} of review comment {1} no longer exists. The comment cannot be set as applied in changeset {2}.",
                    commentInfo.ReviewId, codeReviewCommentId, changesetId);
                return;
            }

            if (!CheckReviewTargetPermission(orgId, repId,
                reviewInfo.TargetId, reviewInfo.TargetType,
                Permissions.change, trId, user, clientMachine))
            {
                mLog.WarnFormat(
                    "The user is not allowed to set the review comment {0} as applied in changeset {1}.",
                    codeReviewCommentId, changesetId);
                return;
            }

            mChained.SetCodeReviewCommentAppliedInChangeset(
                orgId, repId, codeReviewCommentId,
                changesetId, trId, user, clientMachine);
        }

        public List<CodeReviewerInfo> GetReviewers(
            uint orgId,
            RepId repId,
            long reviewId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            ReviewInfo rwInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);

            if (rwInfo == null)
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", reviewId);

            // Listing reviewers needs only read permission on the review's target.
            if (!CheckReviewTargetPermission(orgId, repId,
                rwInfo.TargetId, rwInfo.TargetType,
                Permissions.read, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, rwInfo.TargetId, rwInfo.TargetType, Permissions.read);

            return mChained.GetReviewers(orgId, repId, reviewId, trId, user, clientMachine);
        }

        public List<ReviewInfo> GetReviewsByTypeId(
            uint orgId,
            RepId repId,
            ObjectType type,
            long id,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            // No review is loaded here. The type and id the caller asks about are themselves the
            // target checked for read permission.
            if (!CheckReviewTargetPermission(orgId, repId,
                id, type,
                Permissions.read, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(repId, id, type, Permissions.read);

            return mChained.GetReviewsByTypeId(orgId, repId, type, id, trId, user, clientMachine);
        }

        public CodeReviewerInfo AddReviewer(
            uint orgId,
            RepId repId,
            long reviewId,
            SEID reviewer,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            // The reviewer SEID goes through CheckIsKnownSeid on the organization's user object
            // before the review is loaded or permissions are checked.
            var user2 = SecurityFactory.GetUser(orgId);
            user2.CheckIsKnownSeid(reviewer);

            ReviewInfo rwInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);

            if (rwInfo == null)
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", reviewId);

            if (!CheckReviewTargetPermission(orgId, repId,
                rwInfo.TargetId, rwInfo.TargetType,
                Permissions.change, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, rwInfo.TargetId, rwInfo.TargetType, Permissions.change);

            return mChained.AddReviewer(orgId, repId, reviewId, reviewer, trId, user, clientMachine);
        }

        public void RemoveReviewer(
            uint orgId,
            RepId repId,
            long reviewId,
            SEID reviewer,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return;

            // A null reviewer is refused before any repository check or review lookup, with an
            // empty detail argument.
            if (reviewer == null)
                throw new CmException(
                    "SECURITY_USER_GROUP_UNKNOWN",
                    "" /*no info */);

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            ReviewInfo rwInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);

            if (rwInfo == null)
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", reviewId);

            if (!CheckReviewTargetPermission(orgId, repId,
                rwInfo.TargetId, rwInfo.TargetType,
                Permissions.change, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, rwInfo.TargetId, rwInfo.TargetType, Permissions.change);

            mChained.RemoveReviewer(orgId, repId, reviewId, reviewer, trId, user, clientMachine);
        }

        public CodeReviewerInfo UpdateReviewer(
            uint orgId,
            RepId repId,
            long reviewId,
            SEID reviewer,
            CodeReviewStatus status,
            string statusChangeComment,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            if (reviewer == null)
                throw new CmException(
                    "SECURITY_USER_GROUP_UNKNOWN",
                    "" /*no info */);

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(
                orgId, repId);

            ReviewInfo rwInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);

            if (rwInfo == null)
                throw new CmException("CANT_LOCATE_OBJECT_IN_REP", reviewId);

            if (!CheckReviewTargetPermission(orgId, repId,
                rwInfo.TargetId, rwInfo.TargetType,
                Permissions.change, trId, user, clientMachine))
                throw BuildNoPermissionOnTarget(
                    repId, rwInfo.TargetId, rwInfo.TargetType, Permissions.change);

            // Setting a reviewer back to Pending needs only change permission on the target. Any
            // other status also requires the caller to be contained on that reviewer or to be an
            // administrator. For example, user A setting group G to another status passes only if
            // A is contained on G or is an administrator.
            if (status == CodeReviewStatus.Pending)
                return mChained.UpdateReviewer(
                    orgId, repId, reviewId, reviewer, status, statusChangeComment,
                    trId, user, clientMachine);

            if (!SecurityManager.SecurityFactory.IsUserContainedOn(orgId, user, reviewer) &&
                !SecurityManager.SecurityFactory.IsAdministrator(orgId, user))
                throw new CmSecurityException("SECURITY_CANT_UPDATE_REVIEW_STATUS");

            return mChained.UpdateReviewer(
                orgId, repId, reviewId, reviewer, status, statusChangeComment,
                trId, user, clientMachine);
        }

        /// <summary>
        /// Changeset targets are resolved to their branch and checked as a Branch object. Other
        /// target types are checked directly with ObjectType.Unknown. When the changeset cannot be
        /// found, repository-level permission decides instead.
        /// </summary>
        internal static bool CheckReviewTargetPermission(
            uint orgId,
            RepId repId,
            long targetId,
            ObjectType targetType,
            Permissions perm,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Repeats the project repository abort so that this internal helper applies it even
            // when called outside the methods above.
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (targetType != ObjectType.ChangeSet)
                return SecurityManager.SecurityFactory.GetCheckPermission(orgId).CheckRepObjectPermission(
                    orgId, repId, targetId, perm, ObjectType.Unknown, trId, user, clientMachine);

            ChangesetInfo cset = DataQueryFactory.Get().FindChangesetByNumber(
                orgId, repId, targetId, trId);
            if (cset == null)
                return SecurityManager.SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                    orgId, repId, perm, user, clientMachine);

            // A BranchId of -1 on the found changeset triggers a second lookup by targetId to get
            // the branch that is checked.
            long branchId = cset.BranchId == -1 ?
                DataQueryFactory.Get().GetBranchIdByChangesetId(orgId, repId, targetId) :
                cset.BranchId;

            return SecurityManager.SecurityFactory.GetCheckPermission(orgId).CheckRepObjectPermission(
                orgId, repId, branchId, perm, ObjectType.Branch, trId, user, clientMachine);
        }

        /// <summary>
        /// Builds the access-denied exception with a readable label for the target. Changeset 42
        /// gives "cs:42@rep:" followed by repId's string form, branch 7 gives "brid:7@rep:…", and
        /// any other type gives "id:N@rep:…".
        /// </summary>
        static CmSecurityAclException BuildNoPermissionOnTarget(
            RepId repId,
            long targetId,
            ObjectType targetType,
            Permissions perm)
        {
            return new CmSecurityAclException(
                "SECURITY_NO_PERM_FOR_OPERATION",
                perm.ToString(),
                targetType == ObjectType.ChangeSet ?
                    string.Format("cs:{0}@rep:{1}", targetId, repId) :
                    targetType == ObjectType.Branch ?
                        string.Format("brid:{0}@rep:{1}", targetId, repId) :
                        string.Format("id:{0}@rep:{1}", targetId, repId),
                repId);
        }

        /// <summary>
        /// Compares only StatusId and Assignee, and two null assignees count as equal. For example,
        /// edit (status 1, null) against review (status 1, null) is true; edit (status 1, X)
        /// against review (status 2, X) fails at the first test.
        /// </summary>
        static bool IsSameAssigneeStatus(ReviewInfo edit, ReviewInfo review)
        {
            if (edit.StatusId != review.StatusId)
                return false;

            if (edit.Assignee == null)
                return review.Assignee == null;

            return edit.Assignee.Equals(review.Assignee);
        }

        /// <summary>
        /// A plain Exception with a fixed message, raised when a stored edit's status or assignee
        /// does not match what was requested.
        /// </summary>
        static Exception BuildMultiReviewerReviewError()
        {
            return new Exception("You are editing a review with multiple reviewers " +
                                 "assigned. Only the web client supports this feature. So, " +
                                 "please use it to check or update all the reviewers and " +
                                 "their status.");
        }

        /// <summary>
        /// The next handler in the chain. It stays null until Chain receives an
        /// IServerReviewHandler, and is set at most once.
        /// </summary>
        IServerReviewHandler mChained;

        /// <summary>
        /// Used only by SetCodeReviewCommentAppliedInChangeset to record why it skipped the
        /// operation.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("ReviewHandler");
    }
}
