/*
 * Builds the text of timeline comments for title, reviewer, status and branch events by handing
 * off to TimelineCommentSpec builders. Reviewer methods first turn each SEID into a display name
 * through the security object that SecurityFactory.GetUser returns for the organization. Every
 * other argument is passed through, except that null titles become empty strings.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using SecurityManager;

namespace Codice.CM.Server
{
    // Bridges Common.TimelineCommentSpec (which speaks in primitive
    // types) to the SecurityManager surface that only the main
    // assembly can see.
    internal static class BuildTimelineCommentText
    {
        internal static string ForRenamedTitle(string oldTitle, string newTitle)
        {
            // Null titles become empty strings, so renaming from an unset title still gives the
            // builder two non-null strings.
            return TimelineCommentSpec.BuildRenamedTitleComment(
                oldTitle ?? string.Empty, newTitle ?? string.Empty);
        }

        internal static string ForRequestedReviewFrom(
            uint orgId, List<SEID> reviewers)
        {
            // The names list follows the reviewer order and keeps duplicates. A null reviewers
            // list throws here when Count is read.
            List<string> names = new List<string>(reviewers.Count);
            foreach (SEID reviewer in reviewers)
            {
                // The organization's security object is fetched anew for each reviewer before the
                // SEID is resolved.
                names.Add(SecurityFactory.GetUser(orgId).GetNameFromSeid(reviewer));
            }
            return TimelineCommentSpec.BuildRequestedReviewListFromComment(names);
        }

        internal static string ForRemovedRequestedReviewFrom(
            uint orgId, SEID reviewer)
        {
            var user = SecurityFactory.GetUser(orgId);
            return TimelineCommentSpec.BuildRemovedRequestedReviewFromComment(
                user.GetNameFromSeid(reviewer));
        }

        internal static string ForUpdateReviewerStatus(
            uint orgId, SEID reviewer, CodeReviewStatus status,
            string statusChangeComment, SEID user)
        {
            // A reviewer changing their own entry gets a status comment; when someone
            // else sets it back to Pending, the entry reads as a re-requested review naming the
            // reviewer.
            if (status == CodeReviewStatus.Pending
                && !reviewer.Equals(user))
            {
                var security = SecurityFactory.GetUser(orgId);
                return TimelineCommentSpec
                    .BuildReRequestedReviewFromComment(
                        security.GetNameFromSeid(reviewer));
            }

            // Every other case ends here: any non-Pending status, or Pending set by the reviewer
            // themselves. Names are not resolved on this path.
            return TimelineCommentSpec.BuildStatusComment(
                status, statusChangeComment);
        }

        /// <summary>
        /// When the caller omits mergeChangesetId, it defaults to -1 and goes to the builder
        /// unchanged.
        /// </summary>
        internal static string ForMergeRequestStatusChange(
            Codice.CM.Common.MergeRequestStatus oldStatus,
            Codice.CM.Common.MergeRequestStatus newStatus,
            long mergeChangesetId = -1L)
        {
            return TimelineCommentSpec.BuildMergeRequestStatusComment(
                oldStatus, newStatus, mergeChangesetId);
        }

        internal static string ForChangedMergeRequestDestination(
            long oldBranchId, long newBranchId)
        {
            // Branch ids are passed on as raw numbers, with no name lookup as in the reviewer
            // methods.
            return TimelineCommentSpec
                .BuildChangedMergeRequestDestinationComment(
                    oldBranchId, newBranchId);
        }

        internal static string ForHiddenMergeRequestBranch(long branchId)
        {
            return TimelineCommentSpec.BuildHiddenMergeRequestBranchComment(
                branchId);
        }

        internal static string ForUnhiddenMergeRequestBranch(long branchId)
        {
            return TimelineCommentSpec.BuildUnhiddenMergeRequestBranchComment(
                branchId);
        }
    }
}
