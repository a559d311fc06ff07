/*
 * Routes code review, comment, reviewer and merge request calls from the wire to the review
 * handler. Handles checks the method against a fixed enum range, and ProcessMessage switches to
 * one private method per call. Each of those reads its request, reports the read as finished, and
 * forwards the request fields. It also passes the organization id and the call context's current
 * transaction, user and machine. Results return in typed responses: an Int64ResponseMessage for
 * the two code review comment creation calls, or an empty VoidMessage when nothing is sent back.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Decodes code review requests (reviews, comments, reviewers, merge requests) and calls
    /// IServerReviewHandler within the caller's transaction. The response version is the highest the
    /// caller said it reads, where the request says it.
    /// </summary>
    internal class ReviewHandlerStub : IStub
    {
        /// <summary>
        /// Fixes the method range once from two enum members; which methods fall inside depends on
        /// MethodRange.Contains and on their order in PlasticMethods.
        /// </summary>
        internal ReviewHandlerStub(IServerReviewHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mReviewHandler = handler;
            mGetOrganizationId = getOrganizationId;
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CreateReview;
            mMethodRange.End = PlasticMethods.EditMergeRequestDestinationBranch;
        }

        /// <summary>
        /// Answers only from the range bounds, not from the switch, so adding a case without
        /// widening the range leaves it unreachable.
        /// </summary>
        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Each method deserializes the whole request, calls Notify, then calls the handler.
        /// A method in the range without a case gets null back.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // On entry the reader is positioned at the request body; each case consumes it through
            // its message's Deserialize.
            switch (method)
            {
                case PlasticMethods.CreateReview:
                    return CreateReview(reader, finished);

                case PlasticMethods.DeleteReview:
                    return DeleteReview(reader, finished);

                case PlasticMethods.EditReview:
                    return EditReview(reader, finished);

                case PlasticMethods.CreateComment:
                    return CreateComment(reader, finished);

                case PlasticMethods.DeleteComment:
                    return DeleteComment(reader, finished);

                case PlasticMethods.EditComment:
                    return EditComment(reader, finished);

                case PlasticMethods.CreateCodeReviewComment:
                    return CreateCodeReviewComment(reader, finished);

                case PlasticMethods.CreateCodeReviewCommentReply:
                    return CreateCodeReviewCommentReply(reader, finished);

                case PlasticMethods.SetCodeReviewCommentAppliedInChangeset:
                    return SetCodeReviewCommentAppliedInChangeset(reader, finished);

                case PlasticMethods.GetReviewers:
                    return GetReviewers(reader, finished);

                case PlasticMethods.GetReviewsByTypeId:
                    return GetReviewsByTypeId(reader, finished);

                case PlasticMethods.AddReviewer:
                    return AddReviewer(reader, finished);

                case PlasticMethods.RemoveReviewer:
                    return RemoveReviewer(reader, finished);

                case PlasticMethods.UpdateReviewer:
                    return UpdateReviewer(reader, finished);

                case PlasticMethods.EditReviewTitle:
                    return EditReviewTitle(reader, finished);

                case PlasticMethods.GetReviewInfo:
                    return GetReviewInfo(reader, finished);

                case PlasticMethods.EditMergeRequestStatus:
                    return EditMergeRequestStatus(reader, finished);

                case PlasticMethods.EditMergeRequestDestinationBranch:
                    return EditMergeRequestDestinationBranch(reader, finished);

                // On this path nothing is read from reader and Notify is never called.
                default:
                    return null;
            }
        }

        INetworkMessage CreateReview(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateReviewMessage requestMsg = new CreateReviewMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ReviewInfoResponseMessage rspMessage = new ReviewInfoResponseMessage();
            // Version is copied before the handler runs, so the response's Version equals the
            // request's MaxResponseVersion. Among these methods, only CreateReview,
            // GetReviewsByTypeId and UpdateReviewer set it.
            rspMessage.Version = requestMsg.MaxResponseVersion;
            // GetCurrentTransaction hands the handler whatever transaction the call context holds;
            // this stub neither opens nor commits it.
            rspMessage.ReviewInfo = mReviewHandler.CreateReview(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ReviewInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage DeleteReview(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteReviewMessage requestMsg = new DeleteReviewMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // The review is identified by RepId and ReviewId. Nothing from the handler is
            // returned, so a normal return yields an empty VoidMessage and a failure propagates as
            // an exception.
            mReviewHandler.DeleteReview(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ReviewId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage EditReview(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            EditReviewMessage requestMsg = new EditReviewMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ReviewInfoResponseMessage rspMessage = new ReviewInfoResponseMessage();
            // The wire method EditReview maps to the handler's EditLegacyReview, so tracing an
            // edit means following both names. The edited review object is passed exactly as
            // deserialized.
            rspMessage.ReviewInfo = mReviewHandler.EditLegacyReview(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.EditedReview,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage CreateComment(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateCommentMessage requestMsg = new CreateCommentMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ReviewCommentInfoResponseMessage rspMessage = new ReviewCommentInfoResponseMessage();
            // The comment object from the request is passed whole, and the CommentInfo the handler
            // returns goes back to the client.
            rspMessage.CommentInfo = mReviewHandler.CreateComment(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.CommentInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage DeleteComment(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteCommentMessage requestMsg = new DeleteCommentMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // The comment to delete is identified by RepId and CommentId only; no review id is
            // read for this call.
            mReviewHandler.DeleteComment(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.CommentId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage EditComment(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            EditCommentMessage requestMsg = new EditCommentMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ReviewCommentInfoResponseMessage rspMessage = new ReviewCommentInfoResponseMessage();
            // The edited comment travels as one object, mirroring EditReview, and the handler's
            // result is returned in the same response type CreateComment uses.
            rspMessage.CommentInfo = mReviewHandler.EditComment(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.EditedComment,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage CreateCodeReviewComment(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateCodeReviewCommentMessage requestMsg = new CreateCodeReviewCommentMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            Int64ResponseMessage rspMessage = new Int64ResponseMessage();
            // The comment is tied to a review, a revision, a location spec and a changeset, all
            // taken unchanged from the request. The handler's 64-bit result is sent back in an
            // Int64ResponseMessage.
            rspMessage.Response = mReviewHandler.CreateCodeReviewComment(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ReviewId,
                requestMsg.Comment,
                requestMsg.Type,
                requestMsg.RevisionId,
                requestMsg.LocationSpec,
                requestMsg.ChangesetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage CreateCodeReviewCommentReply(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateCodeReviewCommentReplyMessage requestMsg = new CreateCodeReviewCommentReplyMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            Int64ResponseMessage rspMessage = new Int64ResponseMessage();
            // A reply links to ParentCommentId instead of a review, revision or location. It
            // reuses the same Int64 response as the top-level comment call.
            rspMessage.Response = mReviewHandler.CreateCodeReviewCommentReply(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ParentCommentId,
                requestMsg.Comment,
                requestMsg.Type,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage SetCodeReviewCommentAppliedInChangeset(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetCodeReviewCommentAppliedInChangesetMessage requestMsg = new SetCodeReviewCommentAppliedInChangesetMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Links the comment given by CodeReviewCommentId to the changeset given by ChangesetId
            // in the repository given by RepId; the client gets only a VoidMessage.
            mReviewHandler.SetCodeReviewCommentAppliedInChangeset(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.CodeReviewCommentId,
                requestMsg.ChangesetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage GetReviewers(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetReviewersMessage requestMsg = new GetReviewersMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            GetReviewersResponseMessage rspMessage = new GetReviewersResponseMessage();
            // The handler's reviewer collection is placed unchanged in
            // GetReviewersResponseMessage.
            rspMessage.Reviewers = mReviewHandler.GetReviewers(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ReviewId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage GetReviewsByTypeId(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetReviewsByTypeIdMessage requestMsg = new GetReviewsByTypeIdMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            GetReviewsByTypeIdResponseMessage rspMessage = new GetReviewsByTypeIdResponseMessage();
            // Copies MaxResponseVersion like CreateReview, so the list is returned at the version
            // the request asked for. Type and Id are forwarded as read to select which reviews the
            // handler returns.
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.Reviews = mReviewHandler.GetReviewsByTypeId(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.Type,
                requestMsg.Id,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage AddReviewer(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            AddReviewerMessage requestMsg = new AddReviewerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            AddReviewerResponseMessage rspMessage = new AddReviewerResponseMessage();
            // Adds the reviewer named in the request and returns the handler's reviewer info.
            // Unlike UpdateReviewer, no Version is copied for this response.
            rspMessage.ReviewerInfo = mReviewHandler.AddReviewer(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ReviewId,
                requestMsg.Reviewer,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage RemoveReviewer(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RemoveReviewerMessage requestMsg = new RemoveReviewerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Takes the same RepId, ReviewId and Reviewer arguments as AddReviewer but returns
            // nothing to the client.
            mReviewHandler.RemoveReviewer(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ReviewId,
                requestMsg.Reviewer,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage UpdateReviewer(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateReviewerMessage requestMsg = new UpdateReviewerMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            UpdateReviewerResponseMessage rspMessage = new UpdateReviewerResponseMessage();
            // Version comes from the request before the handler runs. The new status and its
            // comment are forwarded together so the handler receives both in one call.
            rspMessage.Version = requestMsg.MaxResponseVersion;
            rspMessage.ReviewerInfo = mReviewHandler.UpdateReviewer(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ReviewId,
                requestMsg.Reviewer,
                requestMsg.Status,
                requestMsg.StatusChangeComment,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage EditReviewTitle(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            EditReviewTitleMessage requestMsg = new EditReviewTitleMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Only the title changes here; the review is identified by RepId and ReviewId and the
            // client gets a VoidMessage.
            mReviewHandler.EditReviewTitle(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ReviewId,
                requestMsg.Title,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage GetReviewInfo(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetReviewMessage requestMsg = new GetReviewMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            ReviewInfoResponseMessage rspMessage = new ReviewInfoResponseMessage();
            // Looks the review up by RepId and ReviewId within the context's transaction and
            // returns its ReviewInfo.
            rspMessage.ReviewInfo = mReviewHandler.GetReviewInfo(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ReviewId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            return rspMessage;
        }

        INetworkMessage EditMergeRequestStatus(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            EditMergeRequestStatusMessage requestMsg = new EditMergeRequestStatusMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // The status and MergeChangesetId are forwarded together, so a status change and its
            // merge changeset reach the handler in one call.
            mReviewHandler.EditMergeRequestStatus(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ReviewId,
                requestMsg.Status,
                requestMsg.MergeChangesetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage EditMergeRequestDestinationBranch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            EditMergeRequestDestinationBranchMessage requestMsg = new EditMergeRequestDestinationBranchMessage();
            requestMsg.Deserialize(reader);
            finished.Notify();

            // Forwards the branch id from the request as the new merge destination; nothing is
            // returned beyond a VoidMessage.
            mReviewHandler.EditMergeRequestDestinationBranch(
                GetOrgId(),
                requestMsg.RepId,
                requestMsg.ReviewId,
                requestMsg.MergeDestinationBranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Maps the context's organization to its numeric id on every call. Because GetOrgId is the
        /// first argument in every handler call, it runs before the transaction, user and machine
        /// are read.
        /// </summary>
        uint GetOrgId()
        {
            return mGetOrganizationId.Get(CmCallContext.Current.GetOrganization());
        }

        /// <summary>
        /// All three fields are readonly and set only in the constructor; every request uses the
        /// same handler and resolver.
        /// </summary>
        readonly MethodRange mMethodRange;
        readonly IServerReviewHandler mReviewHandler;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
