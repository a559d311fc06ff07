/*
 * Maps each IReviewHandler call for reviews and their comments onto a server request, each
 * carrying a RepId. A request message is filled from the arguments, and a fresh response message
 * goes alongside it to the shared IInvokeMethod with a PlasticMethods id. Create and edit calls
 * return the review or comment read back from that response, while deletes pass a VoidMessage as
 * the response. The proxy keeps only its readonly server and invoker.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of IReviewHandler: each call is one request and response with the server.
    /// </summary>
    public class ReviewHandlerProxy : IReviewHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Neither argument is checked; a null invokeMethod fails only when a server-backed member
        /// is first called.
        /// </summary>
        public ReviewHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// Returns the ReviewInfo read from the response rather than the rwInfo passed in.
        /// </summary>
        ReviewInfo IReviewHandler.CreateReview(RepId repId, ReviewInfo rwInfo)
        {
            CreateReviewMessage request = new CreateReviewMessage();
            request.RepId = repId;
            request.ReviewInfo = rwInfo;

            ReviewInfoResponseMessage response = new ReviewInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateReview, request, response);

            return response.ReviewInfo;
        }

        /// <summary>
        /// A delete names the review only by its numeric id with the RepId, and nothing comes back
        /// beyond the VoidMessage response.
        /// </summary>
        void IReviewHandler.DeleteReview(RepId repId, long reviewId)
        {
            DeleteReviewMessage request = new DeleteReviewMessage();
            request.RepId = repId;
            request.ReviewId = reviewId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteReview, request, response);
        }

        ReviewInfo IReviewHandler.EditReview(RepId repId, ReviewInfo editedReview)
        {
            EditReviewMessage request = new EditReviewMessage();
            request.RepId = repId;
            request.EditedReview = editedReview;

            ReviewInfoResponseMessage response = new ReviewInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.EditReview, request, response);

            return response.ReviewInfo;
        }

        /// <summary>
        /// Comments follow the same pattern as reviews: create and edit return the
        /// ReviewCommentInfo from the response, and delete sends only the comment id.
        /// </summary>
        ReviewCommentInfo IReviewHandler.CreateComment(RepId repId, ReviewCommentInfo commentInfo)
        {
            CreateCommentMessage request = new CreateCommentMessage();
            request.RepId = repId;
            request.CommentInfo = commentInfo;

            ReviewCommentInfoResponseMessage response = new ReviewCommentInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateComment, request, response);

            return response.CommentInfo;
        }

        void IReviewHandler.DeleteComment(RepId repId, long commentId)
        {
            DeleteCommentMessage request = new DeleteCommentMessage();
            request.RepId = repId;
            request.CommentId = commentId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.DeleteComment, request, response);
        }

        ReviewCommentInfo IReviewHandler.EditComment(RepId repId, ReviewCommentInfo editedComment)
        {
            EditCommentMessage request = new EditCommentMessage();
            request.RepId = repId;
            request.EditedComment = editedComment;

            ReviewCommentInfoResponseMessage response = new ReviewCommentInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.EditComment, request, response);

            return response.CommentInfo;
        }

        /// <summary>
        /// The lookup of an object by id has no method in this protocol version: the server
        /// answers it as a method it does not serve, and so does the proxy.
        /// </summary>
        ObjectInRepInfo IReviewHandler.GetObjectFromId(RepId repId, long objId)
        {
            throw new MethodVersion.MethodNotFoundException(
                (ushort)PlasticMethods.Unknow);
        }

        /// <summary>
        /// Returns the invoker shared by every member here, so callers through
        /// IPlasticProtocolProxy use the same channel.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        readonly PlasticServer mServer;
        readonly IInvokeMethod mInvokeMethod;
    }
}
