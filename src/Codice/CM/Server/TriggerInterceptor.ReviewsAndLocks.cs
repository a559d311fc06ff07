/*
 * Wraps the review, lock and cloud-workspace operations of the server so that review changes fire
 * user-defined triggers and notify mergebots around the work done by the handler fields
 * mReviewHandler, mLockHandler and mCloudWorkspaceHandler. A typical review mutation reads the
 * PlasticMethodCall registered on the current thread, runs the "before" triggers, delegates to the
 * review handler, sends a mergebot notification, and finally runs the "after" triggers with
 * timeline text built from the state read before the change. Read-only review calls, lock calls
 * and workspace calls only delegate. Every method catches CmSecurityException, reports it through
 * one of the interceptor's security hooks and rethrows it. Workspace methods first refuse to run
 * unless the server configuration enables workspaces.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Interfaces;

using PlasticPipe.Server;


namespace Codice.CM.Server
{
    public partial class TriggerInterceptor : BaseInterceptor, IServerItemHandler,
        IServerRepositoryHandler,
        IServerBranchHandler,
        IServerMarkerHandler,
        IServerLinkHandler,
        IServerSecurityHandler,
        IServerInfoHandler,
        IServerReplicationHandler,
        IServerAttributeHandler,
        IServerTriggerHandler,
        IServerReviewHandler,
        IServerLockHandler,
        IInternalServerHandler,
        IForwardHandler,
        IServerCloudWorkspaceHandler,
        IServerSubscriptionHandler
    {
        /// <summary>
        /// Runs the before triggers on the review as the client sent it, then creates the review.
        /// The mergebot notification and the after triggers are both driven by the handler's
        /// returned ReviewInfo, so they see the values the handler assigned, such as its Id. The
        /// steps run in sequence with no rollback: if the before run throws, the review is never
        /// created, but if the after run throws, the review already exists and mergebots have
        /// already been notified.
        /// </summary>
        public ReviewInfo CreateReview(
            uint orgId,
            RepId repId,
            ReviewInfo rwInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                PlasticMethodCall plasticMethodCall;
                // The boolean result of the lookup is discarded, so both trigger runs receive
                // whatever the out variable holds, whether or not a call was registered on this
                // thread.
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out plasticMethodCall);

                // The before run gets the incoming rwInfo, which has not been stored yet.
                TriggerManager.RunCreateReviewTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    rwInfo,
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                // From here on only the returned result is used, not the rwInfo passed in.
                ReviewInfo result = mReviewHandler.CreateReview(
                    orgId,
                    repId,
                    rwInfo,
                    trId,
                    user,
                    clientMachine);

                // The notification is built from individual fields of the stored review, including
                // its current status id.
                MergebotTriggerNotifier.NotifyCodeReviewChangedFromReviewInfo(
                    orgId, 
                    repId, 
                    result.Id, 
                    result.TargetId, 
                    result.TargetType, 
                    result.Title, 
                    result.StatusId, 
                    trId, 
                    user, 
                    clientMachine);

                // The after triggers get the created review, not the request object given to the
                // before run.
                TriggerManager.RunCreateReviewTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    result,
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                return result;
            }
            catch (CmSecurityException cmsex)
            {
                // Only CmSecurityException is reported here, with the organization and repository
                // it concerns. The bare throw rethrows the same exception with its original stack
                // trace, so the caller still sees the failure; any other exception type propagates
                // without being reported.
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Pure pass-through: a read runs no triggers and sends no notification, and only security
        /// failures are intercepted.
        /// </summary>
        public ReviewInfo GetReviewInfo(
            uint orgId,
            RepId repId,
            long reviewId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mReviewHandler.GetReviewInfo(
                    orgId,
                    repId,
                    reviewId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Deleting a review runs no triggers, only a mergebot notification. The review is read
        /// before the handler deletes it so that the notification can still carry its target and
        /// title afterwards.
        /// </summary>
        public void DeleteReview(
            uint orgId,
            RepId repId,
            long reviewId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                // This must come before the DeleteReview call; if it ran after the deletion, the
                // review's details would no longer be available for the notification.
                ReviewInfo reviewInfo = DataQueryFactory.Get()
                    .GetReviewInfo(orgId, repId, reviewId);

                // The deletion is attempted even when the lookup above returned null, so a missing
                // review still reaches the handler before the warning is written.
                mReviewHandler.DeleteReview(
                    orgId,
                    repId,
                    reviewId,
                    trId,
                    user,
                    clientMachine);

                // A null lookup leaves nothing to describe in the notification, so a warning is
                // logged and the method returns normally without notifying.
                if (reviewInfo == null)
                {
                    mLog.WarnFormat(
                        "Unable to notify deletion of review id {0} event on repo {1}.",
                        reviewId, repId.ToString());
                    return;
                }

                // -1 takes the place of the status id that the create and edit paths pass from the
                // stored review. The other fields come from the snapshot taken before deletion.
                MergebotTriggerNotifier.NotifyCodeReviewChangedFromReviewInfo(
                    orgId,
                    repId,
                    reviewInfo.Id,
                    reviewInfo.TargetId,
                    reviewInfo.TargetType,
                    reviewInfo.Title,
                    -1,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Unlike the other review edits, trigger presence is checked here first, so the extra
        /// lookups happen only when an editreview trigger exists. Both trigger runs get three
        /// reviews: the stored original, the edit as requested, and a "current" review. For the
        /// before run the current review is the original; for the after run it is the handler's
        /// result. Triggers can therefore compare old, requested and final values.
        /// </summary>
        public ReviewInfo EditLegacyReview(
            uint orgId,
            RepId repId,
            ReviewInfo editedReview,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                PlasticMethodCall plasticMethodCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out plasticMethodCall);

                // Trigger lookups are filtered by repository type, so the type of the target
                // repository must be known before either trigger list can be fetched.
                RepositoryType repType = RepositoryQueryFactory.Get()
                    .GetRepositoryTypeByRepId(orgId, repId);

                // Before and after editreview triggers are fetched separately because each event
                // type is checked and run on its own.
                TriggerInfo[] beforeEditingTriggers = DataQueryFactory.Get()
                    .GetTriggers(orgId, EnumTriggerType.editreview,
                        EnumTriggerEventType.before, repType);

                TriggerInfo[] afterEditingTriggers = DataQueryFactory.Get()
                    .GetTriggers(orgId, EnumTriggerType.editreview,
                        EnumTriggerEventType.after, repType);

                // These two flags decide both whether the original review is loaded and which
                // trigger runs happen.
                bool hasBeforeEditingTriggers = TriggerManager.HasAnyTrigger(beforeEditingTriggers);
                bool hasAfterEditingTriggers = TriggerManager.HasAnyTrigger(afterEditingTriggers);

                // The stored review is read once, before the edit, and only if at least one
                // trigger will use it; otherwise it stays null. For example, with no before
                // triggers and one after trigger, it is still loaded here, so that the after run
                // sees the pre-edit state rather than the result.
                var originalReview = hasBeforeEditingTriggers || hasAfterEditingTriggers ?
                    DataQueryFactory.Get().GetReviewInfo(orgId, repId, editedReview.Id) :
                    null;

                // With no before triggers, the edit goes straight to the handler.
                if (hasBeforeEditingTriggers)
                {
                    TriggerManager.RunEditLegacyReviewTriggers(
                        orgId,
                        EnumTriggerEventType.before,
                        repId,
                        beforeEditingTriggers,
                        originalReview,
                        editedReview,
                        originalReview,
                        trId,
                        user,
                        clientMachine,
                        plasticMethodCall);
                }

                // The handler performs the edit; its returned review becomes the "current" review
                // for the notification and the after run.
                ReviewInfo result = mReviewHandler.EditLegacyReview(
                    orgId,
                    repId,
                    editedReview,
                    trId,
                    user,
                    clientMachine);

                // The mergebot notification is sent whether or not any editreview trigger exists.
                MergebotTriggerNotifier.NotifyCodeReviewChangedFromReviewInfo(
                    orgId,
                    repId,
                    result.Id,
                    result.TargetId,
                    result.TargetType,
                    result.Title,
                    result.StatusId,
                    trId,
                    user,
                    clientMachine);

                // With no after triggers the method returns here; the edit and the notification
                // have already happened.
                if (!hasAfterEditingTriggers)
                    return result;

                // The after run receives the original, the requested edit and the stored result,
                // in that order.
                TriggerManager.RunEditLegacyReviewTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    repId,
                    afterEditingTriggers,
                    originalReview,
                    editedReview,
                    result,
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                return result;
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The before triggers receive the new title with empty timeline text. The after triggers
        /// receive text describing the rename, built from the title stored before the edit. For
        /// example, renaming "Fix crash" to "Fix crash on load" produces ForRenamedTitle("Fix
        /// crash", "Fix crash on load"). The mergebot notification is sent between the edit and the
        /// after run.
        /// </summary>
        public void EditReviewTitle(
            uint orgId,
            RepId repId,
            long reviewId,
            string title,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                PlasticMethodCall plasticMethodCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out plasticMethodCall);

                TriggerManager.RunEditReviewTitleTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    repId,
                    reviewId,
                    title,
                    string.Empty,
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                // Reading the review here, after the before triggers but before the handler edits
                // it, captures the old title that the timeline text needs.
                ReviewInfo currentReview = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);

                mReviewHandler.EditReviewTitle(
                    orgId,
                    repId,
                    reviewId,
                    title,
                    trId,
                    user,
                    clientMachine);

                // Only ids are passed here, unlike the create and legacy-edit paths, which pass
                // the review's fields directly.
                MergebotTriggerNotifier.NotifyCodeReviewChangedFromReviewId(
                    orgId,
                    repId,
                    reviewId,
                    trId,
                    user,
                    clientMachine);

                TriggerManager.RunEditReviewTitleTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    repId,
                    reviewId,
                    title,
                    BuildTimelineCommentText.ForRenamedTitle(currentReview.Title, title),
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Same before/edit/notify/after sequence as the title edit. The status stored before the
        /// change decides the timeline text passed to the after triggers. The merge changeset id
        /// goes both to the handler and into that text.
        /// </summary>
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
            try
            {
                PlasticMethodCall plasticMethodCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out plasticMethodCall);

                TriggerManager.RunEditMergeRequestStatusTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    repId,
                    reviewId,
                    status,
                    string.Empty,
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                // This captures the merge request status before the handler changes it; the
                // after-trigger text compares it with the new status.
                ReviewInfo currentReview = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);

                mReviewHandler.EditMergeRequestStatus(
                    orgId,
                    repId,
                    reviewId,
                    status,
                    mergeChangesetId,
                    trId,
                    user,
                    clientMachine);

                MergebotTriggerNotifier.NotifyCodeReviewChangedFromReviewId(
                    orgId,
                    repId,
                    reviewId,
                    trId,
                    user,
                    clientMachine);

                // The timeline text is empty when the previous status is None or equals the
                // requested one. For example, setting a status that is already stored produces
                // empty text. Only an actual change from a non-None status produces
                // ForMergeRequestStatusChange(old, new, mergeChangesetId).
                TriggerManager.RunEditMergeRequestStatusTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    repId,
                    reviewId,
                    status,
                    currentReview.MergeRequestStatus == MergeRequestStatus.None ||
                    currentReview.MergeRequestStatus == status ?
                        string.Empty :
                        BuildTimelineCommentText.ForMergeRequestStatusChange(
                            currentReview.MergeRequestStatus, status, mergeChangesetId),
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Follows the same pattern as the status edit, but for the merge request's destination
        /// branch id. The previously stored destination decides whether the after triggers get
        /// descriptive timeline text.
        /// </summary>
        public void EditMergeRequestDestinationBranch(
            uint orgId,
            RepId repId,
            long reviewId,
            long mergeDestinationBranchId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                PlasticMethodCall plasticMethodCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out plasticMethodCall);

                TriggerManager.RunEditMergeRequestDestinationBranchTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    repId,
                    reviewId,
                    mergeDestinationBranchId,
                    string.Empty,
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                // This captures the destination branch id before the handler replaces it.
                ReviewInfo currentReview = DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);

                mReviewHandler.EditMergeRequestDestinationBranch(
                    orgId,
                    repId,
                    reviewId,
                    mergeDestinationBranchId,
                    trId,
                    user,
                    clientMachine);

                MergebotTriggerNotifier.NotifyCodeReviewChangedFromReviewId(
                    orgId,
                    repId,
                    reviewId,
                    trId,
                    user,
                    clientMachine);

                // The text is empty when the stored destination id is -1 or already equals the new
                // id. For example, moving from branch id 12 to 15 produces
                // ForChangedMergeRequestDestination(12, 15), while moving from -1 to 15 produces
                // empty text.
                TriggerManager.RunEditMergeRequestDestinationBranchTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    repId,
                    reviewId,
                    mergeDestinationBranchId,
                    currentReview.MergeDestinationBranchId == -1 ||
                    currentReview.MergeDestinationBranchId == mergeDestinationBranchId ?
                        string.Empty :
                        BuildTimelineCommentText.ForChangedMergeRequestDestination(
                            currentReview.MergeDestinationBranchId, mergeDestinationBranchId),
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Both trigger runs describe the comment as submitted, not the handler's result, and send
        /// the action name "Created", which is the enum member's ToString. No mergebot notification
        /// is sent for comments.
        /// </summary>
        public ReviewCommentInfo CreateComment(
            uint orgId,
            RepId repId,
            ReviewCommentInfo commentInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                PlasticMethodCall plasticMethodCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out plasticMethodCall);

                // A null commentInfo does not throw here: the triggers get review id -1 and empty
                // text, and the null is still passed on to the handler.
                TriggerManager.RunCodeReviewCommentTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    repId,
                    commentInfo != null ? commentInfo.ReviewId : -1,
                    commentInfo?.Comment ?? string.Empty,
                    CodeReviewCommentAction.Created.ToString(),
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                ReviewCommentInfo result = mReviewHandler.CreateComment(
                    orgId,
                    repId,
                    commentInfo,
                    trId,
                    user,
                    clientMachine);

                // The after run repeats the before run's arguments, which were derived from the
                // input comment rather than from result.
                TriggerManager.RunCodeReviewCommentTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    repId,
                    commentInfo != null ? commentInfo.ReviewId : -1,
                    commentInfo?.Comment ?? string.Empty,
                    CodeReviewCommentAction.Created.ToString(),
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                return result;
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The comment is read before it is deleted so that both trigger runs can report which
        /// review it belonged to and what it said.
        /// </summary>
        public void DeleteComment(
            uint orgId,
            RepId repId,
            long commentId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                // When this lookup returns null, both trigger runs fall back to review id -1 and
                // empty text. The deletion is still attempted.
                ReviewCommentInfo commentInfo = DataQueryFactory.Get().GetReviewCommentInfo(
                    orgId, repId, commentId);

                PlasticMethodCall plasticMethodCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out plasticMethodCall);

                TriggerManager.RunCodeReviewCommentTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    repId,
                    commentInfo == null ? -1 : commentInfo.ReviewId,
                    commentInfo == null ? string.Empty : commentInfo.Comment,
                    CodeReviewCommentAction.Deleted.ToString(),
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                mReviewHandler.DeleteComment(
                    orgId,
                    repId,
                    commentId,
                    trId,
                    user,
                    clientMachine);

                TriggerManager.RunCodeReviewCommentTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    repId,
                    commentInfo == null ? -1 : commentInfo.ReviewId,
                    commentInfo == null ? string.Empty : commentInfo.Comment,
                    CodeReviewCommentAction.Deleted.ToString(),
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Both trigger runs receive the edited text as requested, with the action name "Edited".
        /// The handler's returned comment is returned to the caller but never shown to the
        /// triggers.
        /// </summary>
        public ReviewCommentInfo EditComment(
           uint orgId,
           RepId repId,
           ReviewCommentInfo editedComment,
           Guid trId,
           SEID user,
           string clientMachine)
        {
            try
            {
                PlasticMethodCall plasticMethodCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out plasticMethodCall);

                // A null editedComment yields review id -1 and empty text for the triggers,
                // instead of a NullReferenceException at this point.
                TriggerManager.RunCodeReviewCommentTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    repId,
                    editedComment == null ? -1 : editedComment.ReviewId,
                    editedComment == null ? string.Empty : editedComment.Comment,
                    CodeReviewCommentAction.Edited.ToString(),
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                ReviewCommentInfo result = mReviewHandler.EditComment(
                    orgId,
                    repId,
                    editedComment,
                    trId,
                    user,
                    clientMachine);

                TriggerManager.RunCodeReviewCommentTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    repId,
                    editedComment == null ? -1 : editedComment.ReviewId,
                    editedComment == null ? string.Empty : editedComment.Comment,
                    CodeReviewCommentAction.Edited.ToString(),
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                return result;
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Uses the same comment trigger runner and the same "Created" action as CreateComment.
        /// Triggers therefore cannot tell the two kinds of creation apart. Only the review id and
        /// the text reach the triggers. The comment type, revision, location spec and changeset are
        /// passed to the handler alone.
        /// </summary>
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
            try
            {
                PlasticMethodCall plasticMethodCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out plasticMethodCall);

                TriggerManager.RunCodeReviewCommentTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    repId,
                    reviewId,
                    comment,
                    CodeReviewCommentAction.Created.ToString(),
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                // The returned long is what the handler produced and is passed back to the caller
                // unchanged.
                long result = mReviewHandler.CreateCodeReviewComment(
                    orgId,
                    repId,
                    reviewId,
                    comment,
                    type,
                    revisionId,
                    locationSpec,
                    changesetId,
                    trId,
                    user,
                    clientMachine);

                TriggerManager.RunCodeReviewCommentTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    repId,
                    reviewId,
                    comment,
                    CodeReviewCommentAction.Created.ToString(),
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                return result;
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Replies have their own trigger runner, keyed by the parent comment id rather than a
        /// review id. The reply's type reaches only the handler.
        /// </summary>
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
            try
            {
                PlasticMethodCall plasticMethodCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out plasticMethodCall);

                TriggerManager.RunCreateCodeReviewCommentReplyTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    repId,
                    parentCommentId,
                    comment,
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                long result = mReviewHandler.CreateCodeReviewCommentReply(
                    orgId,
                    repId,
                    parentCommentId,
                    comment,
                    type,
                    trId,
                    user,
                    clientMachine);

                TriggerManager.RunCreateCodeReviewCommentReplyTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    repId,
                    parentCommentId,
                    comment,
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                return result;
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Marking a comment as applied in a changeset runs no triggers and sends no notification;
        /// only security failures are intercepted.
        /// </summary>
        public void SetCodeReviewCommentAppliedInChangeset(
            uint orgId,
            RepId repId,
            long codeReviewCommentId,
            long changesetId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                mReviewHandler.SetCodeReviewCommentAppliedInChangeset(
                    orgId,
                    repId,
                    codeReviewCommentId,
                    changesetId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Read-only pass-through with no triggers or notification.
        /// </summary>
        public List<CodeReviewerInfo> GetReviewers(
            uint orgId,
            RepId repId,
            long reviewId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mReviewHandler.GetReviewers(
                    orgId,
                    repId,
                    reviewId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The type and id pair is passed through unchanged to pick the object whose reviews are
        /// listed; nothing else happens besides security reporting.
        /// </summary>
        public List<ReviewInfo> GetReviewsByTypeId(
            uint orgId,
            RepId repId,
            ObjectType type,
            long id,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mReviewHandler.GetReviewsByTypeId(
                    orgId,
                    repId,
                    type,
                    id,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The before triggers get empty timeline text. The after triggers get text built by
        /// ForRequestedReviewFrom from a one-element list holding the added reviewer, so a single
        /// call always describes exactly one reviewer.
        /// </summary>
        public CodeReviewerInfo AddReviewer(
            uint orgId,
            RepId repId,
            long reviewId,
            SEID reviewer,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                PlasticMethodCall plasticMethodCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out plasticMethodCall);

                TriggerManager.RunAddReviewerTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    repId,
                    reviewId,
                    reviewer,
                    string.Empty,
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                // The reviewer record returned by the handler is what the caller receives; the
                // triggers only see the reviewer's SEID.
                CodeReviewerInfo result = mReviewHandler.AddReviewer(
                    orgId,
                    repId,
                    reviewId,
                    reviewer,
                    trId,
                    user,
                    clientMachine);

                MergebotTriggerNotifier.NotifyCodeReviewChangedFromReviewId(
                    orgId,
                    repId,
                    reviewId,
                    trId,
                    user,
                    clientMachine);

                // The timeline text is built after the handler has added the reviewer and after
                // the mergebot notification.
                TriggerManager.RunAddReviewerTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    repId,
                    reviewId,
                    reviewer,
                    BuildTimelineCommentText.ForRequestedReviewFrom(orgId, new List<SEID>(){ reviewer }),
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                return result;
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Mirrors AddReviewer: empty timeline text before, then the removal, the notification, and
        /// ForRemovedRequestedReviewFrom text for the removed reviewer in the after run.
        /// </summary>
        public void RemoveReviewer(
            uint orgId,
            RepId repId,
            long reviewId,
            SEID reviewer,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                PlasticMethodCall plasticMethodCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out plasticMethodCall);

                TriggerManager.RunRemoveReviewerTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    repId,
                    reviewId,
                    reviewer,
                    string.Empty,
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                mReviewHandler.RemoveReviewer(
                    orgId,
                    repId,
                    reviewId,
                    reviewer,
                    trId,
                    user,
                    clientMachine);

                MergebotTriggerNotifier.NotifyCodeReviewChangedFromReviewId(
                    orgId,
                    repId,
                    reviewId,
                    trId,
                    user,
                    clientMachine);

                TriggerManager.RunRemoveReviewerTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    repId,
                    reviewId,
                    reviewer,
                    BuildTimelineCommentText.ForRemovedRequestedReviewFrom(orgId, reviewer),
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The reviewer's new status reaches both trigger runs. The free-text statusChangeComment
        /// goes to the handler and into the after-trigger timeline text, but not to the before run,
        /// which gets empty text. The timeline text also records the calling user, so it can
        /// distinguish who changed the status from whose status changed.
        /// </summary>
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
            try
            {
                PlasticMethodCall plasticMethodCall;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out plasticMethodCall);

                TriggerManager.RunUpdateReviewerTriggers(
                    orgId,
                    EnumTriggerEventType.before,
                    repId,
                    reviewId,
                    reviewer,
                    status,
                    string.Empty,
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                CodeReviewerInfo result = mReviewHandler.UpdateReviewer(
                    orgId,
                    repId,
                    reviewId,
                    reviewer,
                    status,
                    statusChangeComment,
                    trId,
                    user,
                    clientMachine);

                MergebotTriggerNotifier.NotifyCodeReviewChangedFromReviewId(
                    orgId,
                    repId,
                    reviewId,
                    trId,
                    user,
                    clientMachine);

                // ForUpdateReviewerStatus combines the reviewer, the new status, the comment and
                // the acting user into the after-trigger text.
                TriggerManager.RunUpdateReviewerTriggers(
                    orgId,
                    EnumTriggerEventType.after,
                    repId,
                    reviewId,
                    reviewer,
                    status,
                    BuildTimelineCommentText.ForUpdateReviewerStatus(
                        orgId, reviewer, status, statusChangeComment, user),
                    trId,
                    user,
                    clientMachine,
                    plasticMethodCall);

                return result;
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The lock calls run no triggers. UnLock takes no repository id, so a security failure is
        /// reported through the server-level hook, which identifies only the organization, user and
        /// machine.
        /// </summary>
        public void UnLock(
            uint orgId,
            LockItem[] locks,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                mLockHandler.UnLock(
                    orgId,
                    locks,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmsex)
            {
                OnServerSecurityException(orgId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Also has no repository id, so failures go to the server-level hook as in UnLock.
        /// </summary>
        public List<LockInfo> ListAllLocks(
            uint orgId,
            ListLockOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mLockHandler.ListAllLocks(
                    orgId,
                    options,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmsex)
            {
                OnServerSecurityException(orgId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Unlike the other lock calls, this one targets a single repository, so the
        /// repository-level hook is used and receives the repId.
        /// </summary>
        public List<LockInfo> ListLocks(
            uint orgId,
            RepId repId,
            long workingBranchId,
            ListLockOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mLockHandler.ListLocks(
                    orgId,
                    repId,
                    workingBranchId,
                    options,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException cmsex)
            {
                OnRepositorySecurityException(orgId, repId, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Explicit interface implementations like this one can be called only through an
        /// IServerCloudWorkspaceHandler reference. Each workspace call checks the server
        /// configuration first, outside the try, so when workspaces are disabled the
        /// NotSupportedException reaches the caller directly and is never passed to a security
        /// hook.
        /// </summary>
        RepId IServerCloudWorkspaceHandler.CreateWorkspace(
            uint orgId,
            string name,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Re-evaluated on each call, so the guard follows whatever ServerConf.Get() returns at
            // that moment.
            if (!ServerConf.Get().AreWorkspacesEnabled())
                throw new NotSupportedException("Workspaces are not available on this server");

            try
            {
                return mCloudWorkspaceHandler.CreateWorkspace(
                    orgId, name, author, trId, user, clientMachine);
            }
            catch (CmSecurityException cmsex)
            {
                // No repository exists yet, so RepId.Invalid is reported together with the WorkspaceStorage
                // repository type.
                OnSecurityException(orgId, RepId.Invalid,
                    RepositoryType.WorkspaceStorage, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Deletion targets an existing workspace repository, so its repId is reported together
        /// with the WorkspaceStorage type when a security exception occurs.
        /// </summary>
        void IServerCloudWorkspaceHandler.DeleteWorkspace(
            uint orgId, RepId repId, SEID user, string clientMachine)
        {
            if (!ServerConf.Get().AreWorkspacesEnabled())
                throw new NotSupportedException("Workspaces are not available on this server");

            try
            {
                mCloudWorkspaceHandler.DeleteWorkspace(
                    orgId, repId, user, clientMachine);
            }
            catch (CmSecurityException cmsex)
            {
                OnSecurityException(orgId, repId, RepositoryType.WorkspaceStorage,
                    cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The offset and count paging values are passed through unchanged. The listing is not tied
        /// to one repository, so RepId.Invalid is reported on security failures.
        /// </summary>
        CloudWorkspaceList IServerCloudWorkspaceHandler.ListWorkspaces(
            uint orgId,
            ListCloudWorkspacesOptions options,
            int offset,
            int count,
            SEID user,
            string clientMachine)
        {
            if (!ServerConf.Get().AreWorkspacesEnabled())
                throw new NotSupportedException("Workspaces are not available on this server");

            try
            {
                return mCloudWorkspaceHandler.ListWorkspaces(
                    orgId, options, offset, count, user, clientMachine);
            }
            catch (CmSecurityException cmsex)
            {
                OnSecurityException(orgId, RepId.Invalid,
                    RepositoryType.WorkspaceStorage, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The users list and the shared item ids describe who and what the share grants. Security
        /// failures are reported against callingUser, the identity making the request, not against
        /// the share's target users.
        /// </summary>
        void IServerCloudWorkspaceHandler.ShareWorkspace(
            uint orgId,
            RepId repId,
            string name,
            List<SEID> users,
            List<long> sharedItemIds,
            Guid trId,
            SEID callingUser,
            string clientMachine)
        {
            if (!ServerConf.Get().AreWorkspacesEnabled())
                throw new NotSupportedException("Workspaces are not available on this server");

            try
            {
                mCloudWorkspaceHandler.ShareWorkspace(orgId, repId, name, users, sharedItemIds,
                    trId, callingUser, clientMachine);
            }
            catch (CmSecurityException cmsex)
            {
                OnSecurityException(orgId, repId, RepositoryType.WorkspaceStorage,
                    cmsex, callingUser, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Same shape as ShareWorkspace: the users and items to unshare go to the handler, and
        /// security failures name the calling user and the workspace's repId.
        /// </summary>
        void IServerCloudWorkspaceHandler.DeleteWorkspaceShare(
            uint orgId,
            RepId repId,
            List<SEID> users,
            List<long> sharedItemIds,
            Guid trId,
            SEID callingUser,
            string clientMachine)
        {
            if (!ServerConf.Get().AreWorkspacesEnabled())
                throw new NotSupportedException("Workspaces are not available on this server");

            try
            {
                mCloudWorkspaceHandler.DeleteWorkspaceShare(orgId, repId, users, sharedItemIds,
                    trId, callingUser, clientMachine);
            }
            catch (CmSecurityException cmsex)
            {
                OnSecurityException(orgId, repId, RepositoryType.WorkspaceStorage,
                    cmsex, callingUser, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Returns every share visible to the calling user across workspaces, so no single
        /// repository applies and RepId.Invalid is reported on security failures.
        /// </summary>
        List<WorkspaceShareInfo> IServerCloudWorkspaceHandler.GetWorkspaceSharesForCallingUser(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            if (!ServerConf.Get().AreWorkspacesEnabled())
                throw new NotSupportedException("Workspaces are not available on this server");

            try
            {
                return mCloudWorkspaceHandler.GetWorkspaceSharesForCallingUser(orgId, user,
                    clientMachine);
            }
            catch (CmSecurityException cmsex)
            {
                OnSecurityException(orgId, RepId.Invalid,
                    RepositoryType.WorkspaceStorage, cmsex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Looks up the calling user's share of one workspace. Because the repId is known, it is
        /// passed to the security hook along with WorkspaceStorage.
        /// </summary>
        WorkspaceShareInfo IServerCloudWorkspaceHandler.GetWorkspaceShareForCallingUser(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine)
        {
            if (!ServerConf.Get().AreWorkspacesEnabled())
                throw new NotSupportedException("Workspaces are not available on this server");

            try
            {
                return mCloudWorkspaceHandler.GetWorkspaceShareForCallingUser(
                    orgId, repId, user, clientMachine);
            }
            catch (CmSecurityException cmsex)
            {
                OnSecurityException(orgId, repId, RepositoryType.WorkspaceStorage,
                    cmsex, user, clientMachine);
                throw;
            }
        }
    }
}
