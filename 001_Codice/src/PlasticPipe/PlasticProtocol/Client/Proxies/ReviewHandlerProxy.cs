using Codice.CM.Common;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client-side implementation of IReviewHandler. Each call sends one request to the server
    /// given at construction and returns the reply. Every request carries the repository id,
    /// because review objects are addressed within a repository.
    /// </summary>
    public class ReviewHandlerProxy : IReviewHandler, IPlasticProtocolProxy
    {
        public ReviewHandlerProxy(
            PlasticServer server,
            IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// The comment info returned is the server's reply, not the object passed in. Callers
        /// should use the returned value for any fields the server sets.
        /// </summary>
        ReviewCommentInfo IReviewHandler.CreateComment(long repId, ReviewCommentInfo commentInfo)
        {
            CreateCommentMessage request =
                new CreateCommentMessage();
            request.RepId = repId;
            request.CommentInfo = commentInfo;

            ReviewCommentInfoResponseMessage response =
                new ReviewCommentInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.CreateComment, 
                request, 
                response);

            return response.CommentInfo;
        }

        /// <summary>
        /// As with comments, the returned ReviewInfo comes from the server's reply rather than
        /// echoing rwInfo.
        /// </summary>
        ReviewInfo IReviewHandler.CreateReview(long repId, ReviewInfo rwInfo)
        {
            CreateReviewMessage request = 
                new CreateReviewMessage();
            request.RepId = repId;
            request.ReviewInfo = rwInfo;

            ReviewInfoResponseMessage response =
                new ReviewInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, 
                PlasticMethods.CreateReview, 
                request, 
                response);

            return response.ReviewInfo;
        }

        void IReviewHandler.DeleteComment(long repId, long commentId)
        {
            DeleteCommentMessage request =
                new DeleteCommentMessage();
            request.RepId = repId;
            request.CommentId = commentId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.DeleteComment,
                request,
                response);
        }

        void IReviewHandler.DeleteReview(long repId, long reviewId)
        {
            DeleteReviewMessage request = new DeleteReviewMessage();
            request.RepId = repId;
            request.ReviewId = reviewId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.DeleteReview,
                request,
                response);
        }

        /// <summary>
        /// Edits send the whole edited comment. The reply uses the same response type as creation.
        /// </summary>
        ReviewCommentInfo IReviewHandler.EditComment(long repId, ReviewCommentInfo editedComment)
        {
            EditCommentMessage request = new EditCommentMessage();
            request.RepId = repId;
            request.EditedComment = editedComment;

            ReviewCommentInfoResponseMessage response =
                new ReviewCommentInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.EditComment,
                request,
                response);

            return response.CommentInfo;
        }

        ReviewInfo IReviewHandler.EditReview(long repId, ReviewInfo editedReview)
        {
            EditReviewMessage request = new EditReviewMessage();
            request.RepId = repId;
            request.EditedReview = editedReview;

            ReviewInfoResponseMessage response =
                    new ReviewInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.EditReview,
                request,
                response);

            return response.ReviewInfo;
        }

        /// <summary>
        /// The reply is an ObjectInRepInfo for the object id within the given repository. The
        /// response type is shared with no other method in this class.
        /// </summary>
        ObjectInRepInfo IReviewHandler.GetObjectFromId(long repId, long objId)
        {
            GetObjectFromIdMessage request = new GetObjectFromIdMessage();
            request.RepId = repId;
            request.ObjectId = objId;

            ObjectInRepInfoResponseMessage response =
                new ObjectInRepInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer,
                PlasticMethods.GetObjectFromId,
                request,
                response);

            return response.ObjectInfo;
        }

        /// <summary>
        /// Returns the same transport instance used for every call from this proxy.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
