/*
 * Serves code review requests on the server: creating, editing and deleting reviews, their
 * comments and reviewers, and recording timeline comments for title, merge request and reviewer
 * changes. Most public methods read the current state through DataQueryFactory, write through
 * DataStoreFactory or the security object creator, and then add a Timeline comment stamped with
 * the same time as the write. Review status is recomputed from the reviewer list whenever
 * reviewers change, and group reviewers take a status derived from their members' individual
 * reviews. Owners, reviewers, commenters and mentioned users are subscribed to the review through
 * one helper that only ever raises a subscription's reason. InitService must run before merge
 * request availability per organization is known.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;


using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using Codice.CM.Data;
using Codice.CM.Server.Cloud;

namespace Codice.CM.Server
{
    /// <summary>
    ///  Class used to serve requests to the CodeReview manager
    /// </summary>
    public class ReviewHandler : IChain, IServerReviewHandler, ICmService
    {
        /// <summary>
        /// Stores the first IServerReviewHandler offered and ignores later calls or other interface
        /// names, so the chained handler cannot be replaced once set.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName == "IServerReviewHandler" && mChained == null)
            {
                mChained = (IServerReviewHandler)dst;
            }
        }

        /// <summary>
        /// Synchronized locks on this instance, so concurrent callers cannot both pass the flag
        /// check and run the initialization twice; it runs again only after ShutdownService clears
        /// the flag.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InitService()
        {
            if (mbIsInitialized)
                return;

            // The flag is set only after this returns, so an exception here leaves the service
            // uninitialized and the next call retries.
            InitializeMergeRequestEnabledForOrganization();

            mbIsInitialized = true;
        }

        public void ShutdownService()
        {
            mbIsInitialized = false;
        }

        /// <summary>
        /// The caller-supplied ReviewInfo is filled in and returned: Owner becomes the calling user
        /// and Id comes from the created row, so the client's values for these are discarded.
        /// </summary>
        public ReviewInfo CreateReview(uint orgId, RepId repId, ReviewInfo rwInfo,
            Guid trId, SEID user, string clientMachine)
        {
            rwInfo.Owner = user;

            // One timestamp is shared by the review's creation and update times, every reviewer
            // row and the timeline comment, so they all sort together.
            DateTime creationTime = SystemDateTime.GetDateTime();

            rwInfo.Id = SecurityManager.SecurityFactory.GetObjectCreator().CreateReview(orgId, repId, rwInfo.Title,
                rwInfo.TargetId, rwInfo.StatusId, rwInfo.Assignee, (int)rwInfo.TargetType, creationTime, creationTime,
                rwInfo.MergeRequestStatus, rwInfo.MergeDestinationBranchId,
                rwInfo.Owner, trId);

            // The owner is subscribed before any reviewer, so an owner who also lists themselves
            // as reviewer keeps whichever reason ranks higher.
            CreateOrUpdateReviewSubscription(orgId, repId, rwInfo.Id, ObjectSubscriptionReason.UserIsOwner, rwInfo.Owner);

            if (rwInfo.Reviewers != null)
            {
                List<SEID> reviewerSeids = new List<SEID>(rwInfo.Reviewers.Count);
                foreach(CodeReviewerInfo reviewer in rwInfo.Reviewers)
                {
                    // The store decides each reviewer's initial status; it is copied back into the
                    // caller's reviewer entry so the returned ReviewInfo matches what was
                    // persisted.
                    CodeReviewerInfo currentReviewer = DataStoreFactory.Get().AddReviewUser(orgId, repId,
                        rwInfo.Id, reviewer.Reviewer, creationTime, trId);

                    reviewer.Status = currentReviewer.Status;
                    reviewerSeids.Add(reviewer.Reviewer);

                    CreateOrUpdateReviewSubscription(orgId, repId, rwInfo.Id, ObjectSubscriptionReason.UserIsReviewer, reviewer.Reviewer);
                }

                // All reviewers go into a single "requested review from" timeline entry rather
                // than one per reviewer; with an empty Reviewers list no entry is written.
                if (reviewerSeids.Count > 0)
                {
                    // The -1 in the position where CreateCodeReviewCommentReply passes the parent
                    // comment id makes this a top-level entry; the remaining -1 and "-1" fill the
                    // revision, location and changeset slots.
                    SecurityManager.SecurityFactory.GetObjectCreator().CreateCodeReviewComment(
                        orgId, repId, rwInfo.Id, -1, BuildTimelineCommentText.ForRequestedReviewFrom(orgId, reviewerSeids), CodeReviewCommentType.Timeline,
                        -1, "-1", -1, creationTime, rwInfo.Owner, trId);
                }
            }

            TrackEvent.CreateReview(orgId, repId, user);
            return rwInfo;
        }

        public ReviewInfo GetReviewInfo(uint orgId, RepId repId, long reviewId,
            Guid trId, SEID user, string clientMachine)
        {
            return DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);
        }

        public void DeleteReview(uint orgId, RepId repId, long reviewId,
            Guid trId, SEID user, string clientMachine)
        {
            DataStoreFactory.Get().DeleteReview(orgId, repId, reviewId);
        }

        /// <summary>
        /// Writes only title, target, status, assignee and target type, then reads the review back
        /// so the caller sees the stored state, including fields this call does not touch.
        /// </summary>
        public ReviewInfo EditLegacyReview(uint orgId,
            RepId repId,
            ReviewInfo editedReview,
            Guid trId, SEID user, string clientMachine)
        {
            DataStoreFactory.Get().UpdateLegacyReview(orgId, repId,
                editedReview.Id, editedReview.Title,
                editedReview.TargetId, editedReview.StatusId, editedReview.Assignee,
                (int)editedReview.TargetType,
                SystemDateTime.GetDateTime(), trId);

            return DataQueryFactory.Get().GetReviewInfo(orgId, repId,
                editedReview.Id);
        }

        public void EditReviewTitle(uint orgId, RepId repId, long reviewId,
            string title, Guid trId, SEID user, string clientMachine)
        {
            DateTime now = SystemDateTime.GetDateTime();
            // The old title is read before the update so the timeline entry can show both values;
            // a timeline entry is written even when the new title equals the old one.
            string oldTitle = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId).Title;

            DataStoreFactory.Get().UpdateReviewTitle(orgId, repId, reviewId, title, now, trId);

            SecurityManager.SecurityFactory.GetObjectCreator().CreateCodeReviewComment(
                orgId,
                repId,
                reviewId,
                -1,
                BuildTimelineCommentText.ForRenamedTitle(oldTitle, title),
                CodeReviewCommentType.Timeline,
                -1,
                "-1",
                -1,
                now,
                user,
                trId);
        }

        public void EditMergeRequestStatus(uint orgId, RepId repId, long reviewId,
            MergeRequestStatus status, long mergeChangesetId,
            Guid trId, SEID user, string clientMachine)
        {
            DateTime now = SystemDateTime.GetDateTime();
            MergeRequestStatus oldStatus = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId).MergeRequestStatus;
            // The new status is always stored; the checks below only decide whether a timeline
            // entry is added.
            DataStoreFactory.Get().UpdateMergeRequestStatus(orgId, repId, reviewId, status, now, trId);

            // No timeline entry when the review previously had no merge request status or the
            // status did not change. Example: None to Open is stored silently, Open to Merged logs
            // a change that also carries mergeChangesetId.
            if (oldStatus == MergeRequestStatus.None || oldStatus == status)
                return;

            SecurityManager.SecurityFactory.GetObjectCreator().CreateCodeReviewComment(
                orgId,
                repId,
                reviewId,
                -1,
                BuildTimelineCommentText.ForMergeRequestStatusChange(oldStatus, status, mergeChangesetId),
                CodeReviewCommentType.Timeline,
                -1,
                "-1",
                -1,
                now,
                user,
                trId);
        }

        public void EditMergeRequestDestinationBranch(uint orgId, RepId repId, long reviewId,
            long mergeDestinationBranchId,
            Guid trId, SEID user, string clientMachine)
        {
            DateTime now = SystemDateTime.GetDateTime();
            // Same pattern as the status edit, with -1 as the "no destination yet" value: setting
            // a branch on a review that had -1 is stored without a timeline entry.
            long oldMergeDestinationBranchId = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId).MergeDestinationBranchId;
            DataStoreFactory.Get().UpdateMergeRequestDestinationBranch(orgId, repId, reviewId,
                mergeDestinationBranchId, now, trId);

            if (oldMergeDestinationBranchId == -1 || oldMergeDestinationBranchId == mergeDestinationBranchId)
                return;

            SecurityManager.SecurityFactory.GetObjectCreator().CreateCodeReviewComment(
                orgId,
                repId,
                reviewId,
                -1,
                BuildTimelineCommentText.ForChangedMergeRequestDestination(
                    oldMergeDestinationBranchId, mergeDestinationBranchId),
                CodeReviewCommentType.Timeline,
                -1,
                "-1",
                -1,
                now,
                user,
                trId);
        }

        /// <summary>
        /// Unlike CreateCodeReviewComment, this path runs no comment length check; the owner is
        /// forced to the calling user and the new id is written back into the returned object.
        /// </summary>
        public ReviewCommentInfo CreateComment(uint orgId,
            RepId repId,
            ReviewCommentInfo commentInfo,
            Guid trId, SEID user, string clientMachine)
        {
            commentInfo.Owner = user;
            commentInfo.Id = SecurityManager.SecurityFactory.GetObjectCreator().CreateReviewComment(
                orgId,
                repId,
                commentInfo.ReviewId,
                commentInfo.RevisionId,
                commentInfo.LocationSpec,
                commentInfo.Comment,
                commentInfo.Owner,
                trId);

            CreateOrUpdateReviewSubscription(orgId, repId, commentInfo.ReviewId, ObjectSubscriptionReason.UserCommentedInReview, commentInfo.Owner);

            // Mentions are parsed with the plain Comment type, so mentioned users are subscribed
            // with UserMentionedInReview after the author's own subscription.
            SubscribeMentionedUsersInCommentText(orgId, repId, commentInfo.ReviewId, commentInfo.Comment, CodeReviewCommentType.Comment);

            return commentInfo;
        }

        public void DeleteComment(uint orgId, RepId repId,
            long commentId,
            Guid trId, SEID user, string clientMachine)
        {
            DataStoreFactory.Get().DeleteReviewComment(orgId, repId, commentId);
        }

        public ReviewCommentInfo EditComment(uint orgId, RepId repId, ReviewCommentInfo editedComment,
            Guid trId, SEID user, string clientMachine)
        {
            // Rejects an edit when the comment no longer exists; the caller's object is then
            // written over every stored field and returned unchanged, not reread.
            ReviewCommentInfo existingInfo = DataQueryFactory.Get().GetReviewCommentInfo(orgId, repId, editedComment.Id);
            if (existingInfo == null)
                throw new CmException("COMMENT_OUT_OF_DATE");

            DataStoreFactory.Get().UpdateReviewComment(orgId, repId,
                editedComment.Id, editedComment.ReviewId,
                editedComment.RevisionId, editedComment.LocationSpec,
                editedComment.Comment, SystemDateTime.GetDateTime(), trId);

            return editedComment;
        }

        public long CreateCodeReviewComment(uint orgId, RepId repId, long reviewId, string comment,
            CodeReviewCommentType type, long revisionId, string locationSpec, long changesetId,
            Guid trId, SEID user, string clientMachine)
        {
            // throws and CmException() if exceeds limit
            Datalayer.CheckCommentLimit(comment);

            // The check above throws before anything is stored, so an over-limit comment creates
            // neither the comment nor any subscription.
            long id = SecurityManager.SecurityFactory.GetObjectCreator().CreateCodeReviewComment(
                orgId,
                repId,
                reviewId,
                -1,
                comment,
                type,
                revisionId,
                locationSpec,
                changesetId,
                SystemDateTime.GetDateTime(),
                user,
                trId);

            CreateOrUpdateReviewSubscription(orgId, repId, reviewId, ObjectSubscriptionReason.UserCommentedInReview, user);

            SubscribeMentionedUsersInCommentText(orgId, repId, reviewId, comment, type);

            return id;
        }

        /// <summary>
        /// A reply inherits review, revision, location and changeset from its parent, so only text
        /// and type come from the caller; the parent's id goes into the slot that timeline entries
        /// fill with -1.
        /// </summary>
        public long CreateCodeReviewCommentReply(uint orgId, RepId repId, long parentCommentId, string comment,
            CodeReviewCommentType type, Guid trId, SEID user, string clientMachine)
        {
            CodeReviewCommentInfo parentCommentInfo = DataQueryFactory.Get().GetCodeReviewCommentInfo(orgId, repId,
                parentCommentId);
            // Fails before the limit check, so a reply to a deleted parent is reported as out of
            // date even if its text is also too long.
            if (parentCommentInfo == null)
                throw new CmException("PARENT_COMMENT_OUT_DATE");

            // throws and CmException() if exceeds limit
            Datalayer.CheckCommentLimit(comment);

            long id = SecurityManager.SecurityFactory.GetObjectCreator().CreateCodeReviewComment(
                orgId,
                repId,
                parentCommentInfo.ReviewId,
                parentCommentInfo.Id,
                comment,
                type,
                parentCommentInfo.RevisionId,
                parentCommentInfo.LocationSpec,
                parentCommentInfo.ChangesetId,
                SystemDateTime.GetDateTime(),
                user,
                trId);

            CreateOrUpdateReviewSubscription(orgId, repId, parentCommentInfo.ReviewId, ObjectSubscriptionReason.UserCommentedInReview, user);

            SubscribeMentionedUsersInCommentText(orgId, repId, parentCommentInfo.ReviewId, comment, type);

            return id;
        }

        public void SetCodeReviewCommentAppliedInChangeset(uint orgId, RepId repId,
            long codeReviewCommentId, long changesetId, Guid trId, SEID user, string clientMachine)
        {
            DataStoreFactory.Get().SetCodeReviewCommentAppliedInChangeset(orgId, repId,
                codeReviewCommentId, changesetId,
                SystemDateTime.GetDateTime());
        }

        public List<CodeReviewerInfo> GetReviewers(uint orgId, RepId repId, long reviewId,
            Guid trId, SEID user, string clientMachine)
        {
            return DataQueryFactory.Get().GetCodeReviewReviewers(orgId, repId, reviewId);
        }

        public List<ReviewInfo> GetReviewsByTypeId(uint orgId, RepId repId,
            ObjectType type, long id, Guid trId, SEID user, string clientMachine)
        {
            return DataQueryFactory.Get().GetCodeReviewsByTypeId(orgId, repId, type, id);
        }

        /// <summary>
        /// When the store returns null nothing else happens: no status recompute, subscription or
        /// timeline entry, and the caller receives null.
        /// </summary>
        public CodeReviewerInfo AddReviewer(uint orgId, RepId repId, long reviewId, SEID reviewer,
            Guid trId, SEID user, string clientMachine)
        {
            DateTime executionTime = SystemDateTime.GetDateTime();

            CodeReviewerInfo reviewerInfo = DataStoreFactory.Get().AddReviewUser(orgId, repId, reviewId, reviewer, executionTime, trId);

            if (reviewerInfo == null)
                return null;

            // Adding a reviewer can change the aggregate status, for example a review whose single
            // reviewer had Reviewed goes back to UnderReview once a second reviewer appears.
            UpdateReviewStatusFromReviewers(orgId, repId, reviewId, trId);

            CreateOrUpdateReviewSubscription(orgId, repId, reviewId, ObjectSubscriptionReason.UserIsReviewer, reviewer);

            SecurityManager.SecurityFactory.GetObjectCreator().CreateCodeReviewComment(orgId, repId, reviewId,
                    -1, BuildTimelineCommentText.ForRequestedReviewFrom(orgId, new List<SEID> { reviewer }), CodeReviewCommentType.Timeline,
                    -1, "-1", -1, executionTime, user, trId);

            return reviewerInfo;
        }

        public void RemoveReviewer(uint orgId, RepId repId, long reviewId, SEID reviewer,
            Guid trId, SEID user, string clientMachine)
        {
            DateTime executionTime = SystemDateTime.GetDateTime();
            // Status is recomputed after removal, and a timeline entry is written whatever the
            // store did with the removal.
            DataStoreFactory.Get().RemoveReviewUser(orgId, repId, reviewId, reviewer, executionTime, trId);
            UpdateReviewStatusFromReviewers(orgId, repId, reviewId, trId);

            SecurityManager.SecurityFactory.GetObjectCreator().CreateCodeReviewComment(orgId, repId, reviewId,
                    -1, BuildTimelineCommentText.ForRemovedRequestedReviewFrom(orgId, reviewer), CodeReviewCommentType.Timeline,
                    -1, "-1", -1, executionTime, user, trId);
        }

        public CodeReviewerInfo UpdateReviewer(uint orgId, RepId repId, long reviewId, SEID reviewer,
           CodeReviewStatus status, string statusChangeComment, Guid trId, SEID user, string clientMachine)
        {
            DateTime now = SystemDateTime.GetDateTime();
            // The reviewer list is loaded once and then edited in memory, so the group and review
            // statuses below are computed from the list including this change without querying
            // again.
            List<CodeReviewerInfo> reviewers = DataQueryFactory.Get().GetCodeReviewReviewers(orgId, repId, reviewId);

            List<CodeReviewerInfo> groupsWithUser = GetReviewerGroupsForUser(orgId, reviewer, reviewers);

            CodeReviewerInfo userReviewerInfo = FindReviewerInfo(reviewers, reviewer);
            // A user who reviews only through a group gets an individual reviewer row first, so
            // their own status can be stored and counted toward the group.
            if (groupsWithUser.Count > 0 && userReviewerInfo == null)
            {
                userReviewerInfo = DataStoreFactory.Get().AddReviewUser(orgId, repId, reviewId, reviewer, now, trId);
                reviewers.Add(userReviewerInfo);
            }

            CodeReviewerInfo reviewerInfo = DataStoreFactory.Get().UpdateReviewUser(orgId, repId, reviewId, reviewer, status, now, trId);

            if (reviewerInfo == null)
                throw new CmException("CANNOT_UPDATE_REVIEW_STATUS");

            // Mirrors the stored status into the in-memory entry, which is the entry
            // ComputeGroupStatusFromMembers will find for this user.
            userReviewerInfo.Status = status;

            // Groups must be updated before the aggregate is computed, since group entries are
            // part of the reviewers list passed to GetReviewStatusFromReviewers.
            UpdateGroupsStatus(orgId, repId, reviewId, reviewers, groupsWithUser, now, trId);

            CodeReviewStatus newStatus = GetReviewStatusFromReviewers(reviewers);

            UpdateReviewStatus(orgId, repId, reviewId, newStatus, trId);

            SecurityManager.SecurityFactory.GetObjectCreator().CreateCodeReviewComment(
                orgId, repId, reviewId,
                -1, BuildTimelineCommentText.ForUpdateReviewerStatus(orgId, reviewer, status, statusChangeComment, user), CodeReviewCommentType.Timeline,
                -1, "-1", -1, now, user, trId);

            return reviewerInfo;
        }

        /// <summary>
        /// Three outcomes: globally enabled turns merge requests on for every organization;
        /// otherwise a Cloud2 server reads the enabled organization ids from the cloud config
        /// folder; any other server starts with an empty set.
        /// </summary>
        private static void InitializeMergeRequestEnabledForOrganization()
        {
            if (ServerConf.Get().IsMergeRequestEnabled())
            {
                MergeRequestEnabledForOrganization.InitializeForAll();
                return;
            }
            HashSet<uint> organizationsWithMergeRequests = ServerConf.Get().IsCloud2() ?
                ReadOrganizationsWithMergeRequests.Read(CloudConfigFolder.GetCloudConfigFolder()) : 
                new HashSet<uint>();

            MergeRequestEnabledForOrganization.Initialize(organizationsWithMergeRequests);
        }

        /// <summary>
        /// Returns the group reviewer entries of this review whose group SEID appears among the
        /// user's groups; individual reviewer entries are never included, so an empty list means
        /// the user reviews in no group.
        /// </summary>
        private static List<CodeReviewerInfo> GetReviewerGroupsForUser(uint orgId, SEID user, List<CodeReviewerInfo> reviewers)
        {
            IList<SEID> userGroups = SecurityManager.SecurityFactory.GetUser(orgId).GetSeidGroups(user);

            List<CodeReviewerInfo> groupsWithUser = new List<CodeReviewerInfo>();

            foreach (CodeReviewerInfo reviewer in reviewers)
            {
                if (!reviewer.Reviewer.IsGroup)
                    continue;

                foreach (SEID userGroup in userGroups)
                {
                    if (userGroup.Equals(reviewer.Reviewer))
                    {
                        groupsWithUser.Add(reviewer);
                        break;
                    }
                }
            }
            return groupsWithUser;
        }

        /// <summary>
        /// Matches any entry, group or individual, by SEID equality and returns the first match or
        /// null.
        /// </summary>
        private static CodeReviewerInfo FindReviewerInfo(List<CodeReviewerInfo> reviewers, SEID reviewer)
        {
            foreach(CodeReviewerInfo reviewerInfo in reviewers)
            {
                if (reviewerInfo.Reviewer.Equals(reviewer))
                    return reviewerInfo;
            }
            return null;
        }

        /// <summary>
        /// Same as FindReviewerInfo but skips group entries, so only a user's own review counts
        /// when computing a group's status.
        /// </summary>
        private static CodeReviewerInfo FindUserReviewerInfo(List<CodeReviewerInfo> reviewers, SEID user)
        {
            foreach (CodeReviewerInfo reviewerInfo in reviewers)
            {
                if (reviewerInfo.Reviewer.IsGroup)
                    continue;

                if (reviewerInfo.Reviewer.Equals(user))
                    return reviewerInfo;
            }
            return null;
        }

        /// <summary>
        /// Groups whose name cannot be resolved are skipped and keep their status. The store is
        /// written only when the computed status differs, and the in-memory entry is updated too so
        /// the later aggregate sees the new value.
        /// </summary>
        private static void UpdateGroupsStatus
            (uint orgId, RepId repId, long reviewId, List<CodeReviewerInfo> reviewers, List<CodeReviewerInfo> groups, DateTime updatedAt, Guid trId)
        {
            foreach (CodeReviewerInfo group in groups)
            {
                string groupName = SecurityManager.SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(group.Reviewer);
                if (string.IsNullOrEmpty(groupName))
                    continue;

                SecurityMember[] members = SecurityManager.SecurityFactory.GetUser(orgId).GetGroupMembers(groupName, true);

                CodeReviewStatus newStatus = ComputeGroupStatusFromMembers(orgId, members, reviewers);

                if (newStatus != group.Status)
                {
                    DataStoreFactory.Get().UpdateReviewUser(orgId, repId, reviewId, group.Reviewer,
                        newStatus, updatedAt, trId);
                    group.Status = newStatus;
                }
            }
        }

        /// <summary>
        /// A group is ReworkRequired as soon as any member who reviews individually asks for
        /// rework, Reviewed if at least one such member reviewed, and UnderReview otherwise.
        /// Example: members A (Reviewed), B (UnderReview), C (not a reviewer) give Reviewed; if B
        /// had ReworkRequired the loop would return ReworkRequired at once.
        /// </summary>
        private static CodeReviewStatus ComputeGroupStatusFromMembers(uint orgId, SecurityMember[] groupMembers, List<CodeReviewerInfo> reviewers)
        {
            CodeReviewStatus newStatus = CodeReviewStatus.UnderReview;

            foreach (SecurityMember groupMember in groupMembers)
            {
                SEID userSeid = SecurityManager.SecurityFactory.GetSeidFromName(orgId, groupMember.Name, groupMember.IsGroup);
                CodeReviewerInfo userReviewer = FindUserReviewerInfo(reviewers, userSeid);
                if (userReviewer == null)
                    continue;

                if (userReviewer.Status == CodeReviewStatus.ReworkRequired)
                    return CodeReviewStatus.ReworkRequired;

                if (userReviewer.Status == CodeReviewStatus.Reviewed)
                    newStatus = CodeReviewStatus.Reviewed;
            }
            return newStatus;
        }

        /// <summary>
        /// Reads the reviewer list fresh from the data query layer, unlike UpdateReviewer, which
        /// works on its own in-memory list.
        /// </summary>
        private static void UpdateReviewStatusFromReviewers(uint orgId, RepId repId, long reviewId, Guid trId)
        {
            CodeReviewStatus newStatus = GetReviewStatusFromReviewers(
                DataQueryFactory.Get().GetCodeReviewReviewers(orgId, repId, reviewId));

            UpdateReviewStatus(orgId, repId, reviewId, newStatus, trId);
        }

        private static void UpdateReviewStatus(uint orgId, RepId repId, long reviewId, CodeReviewStatus status, Guid trId)
        {
            // Skips the write when the stored status already matches, so the review's update time
            // only moves on a real change.
            if (status == DataQueryFactory.Get().GetReviewStatus(orgId, repId, reviewId))
                return;

            DataStoreFactory.Get().UpdateReviewStatus(orgId, repId, reviewId, status, SystemDateTime.GetDateTime(), trId);
        }

        /// <summary>
        /// No reviewers means UnderReview; one reviewer gives that reviewer's status as is; with
        /// several, any ReworkRequired wins, and Reviewed needs every entry Reviewed. Example:
        /// three reviewers with two Reviewed and one UnderReview give UnderReview.
        /// </summary>
        private static CodeReviewStatus GetReviewStatusFromReviewers(List<CodeReviewerInfo> reviewers)
        {
            if (reviewers == null || reviewers.Count == 0)
                return CodeReviewStatus.UnderReview;

            if (reviewers.Count == 1)
                return reviewers[0].Status;

            int numReviewedStatuses = 0;
            foreach (CodeReviewerInfo reviewer in reviewers)
            {
                if (reviewer.Status == CodeReviewStatus.ReworkRequired)
                    return CodeReviewStatus.ReworkRequired;
                if (reviewer.Status == CodeReviewStatus.Reviewed)
                    numReviewedStatuses++;
            }

            if (numReviewedStatuses != reviewers.Count)
                return CodeReviewStatus.UnderReview;

            return CodeReviewStatus.Reviewed;
        }

        private static List<SEID> GetMentionedUsersInComment(uint orgId, string commentText, CodeReviewCommentType commentType = CodeReviewCommentType.Comment)
        {
            List<SEID> mentionedUsers = new List<SEID>();

            // Mention names that do not resolve to a SEID are dropped, so a comment mentioning
            // unknown names subscribes only the known users.
            List<string> userNames = CommentMentionParser.ParseMentions(orgId, commentText, commentType);
            foreach (string userName in userNames)
            {
                SEID seid = SecurityManager.SecurityFactory.GetUser(orgId).GetSEIDFromName(userName, false);
                if(seid != null)
                    mentionedUsers.Add(seid);
            }

            return mentionedUsers;
        }

        private static void SubscribeMentionedUsersInCommentText(uint orgId, RepId repId, long reviewId, string commentText, CodeReviewCommentType type = CodeReviewCommentType.Comment)
        {
            List<SEID> mentionedUsers = GetMentionedUsersInComment(orgId, commentText, type);
            foreach (SEID user in mentionedUsers)
            {
                CreateOrUpdateReviewSubscription(orgId, repId, reviewId, ObjectSubscriptionReason.UserMentionedInReview, user);
            }
        }

        /// <summary>
        /// Reasons rank by their byte value and a subscription is only raised, never lowered: an
        /// existing subscription whose reason is at or above the requested one is returned
        /// untouched, and reason zero is rejected outright.
        /// </summary>
        private static ObjectSubscriptionInfo CreateOrUpdateReviewSubscription(uint orgId, RepId repId, long reviewId,
            ObjectSubscriptionReason reason, SEID seid)
        {
            if ((byte)reason == 0)
                throw new System.ArgumentException("Invalid reason");

            ObjectSubscriptionInfo subscription = SubscriptionQueryFactory.Get().GetObjectSubscriptionInfo(
                orgId, repId, ObjectType.Review, reviewId, seid);

            // Example: a user subscribed as owner who later comments keeps the owner reason if
            // that value is not lower, and no write happens.
            if (subscription != null && (byte)subscription.Reason >= (byte)reason)
                return subscription;

            subscription = subscription == null ?
                SubscriptionStoreFactory.Get().CreateObjectSubscription(orgId, repId, ObjectType.Review, reviewId, reason, seid) :
                SubscriptionStoreFactory.Get().UpdateObjectSubscription(orgId, repId, ObjectType.Review, reviewId, reason, seid);

            // Only group SEIDs go on to the member loop; a user's subscription is complete here.
            if (!seid.IsGroup)
                return subscription;

            string groupName = SecurityManager.SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(seid);
            if (string.IsNullOrEmpty(groupName))
                return subscription;

            SecurityMember[] members = SecurityManager.SecurityFactory.GetUser(orgId).GetGroupMembers(groupName, true);

            // Members are only updated when they already have a subscription with reason zero;
            // members with no subscription, or with any nonzero reason, are left as they are.
            foreach (SecurityMember member in members)
            {
                SEID userSeid = SecurityManager.SecurityFactory.GetSeidFromName(orgId, member.Name, member.IsGroup);

                ObjectSubscriptionInfo userSubscription = SubscriptionQueryFactory.Get().GetObjectSubscriptionInfo(
                    orgId, repId, ObjectType.Review, reviewId, userSeid);

                if (userSubscription != null && (byte)userSubscription.Reason == 0)
                    SubscriptionStoreFactory.Get().UpdateObjectSubscription(orgId, repId, ObjectType.Review, reviewId, reason, userSeid);
            }

            return subscription;
        }

        /// <summary>
        /// Handler handed over through Chain; set at most once.
        /// </summary>
        IServerReviewHandler mChained;
        /// <summary>
        /// Guards InitService so initialization runs once until ShutdownService resets it.
        /// </summary>
        bool mbIsInitialized;
    }
}
