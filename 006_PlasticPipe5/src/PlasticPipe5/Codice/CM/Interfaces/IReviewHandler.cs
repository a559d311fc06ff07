using PlasticPipe5.Codice.CM.Common;

namespace PlasticPipe5.Codice.CM.Interfaces
{
    /// <summary>
    /// Review and comment contract; every call is scoped by a repository id.
    /// </summary>
    public interface IReviewHandler
    {
        ReviewInfo CreateReview(long repId, ReviewInfo rwInfo);
        void DeleteReview(long repId, long reviewId);
        ReviewInfo EditReview(long repId, ReviewInfo editedReview);

        ReviewCommentInfo CreateComment(long repId, ReviewCommentInfo commentInfo);
        void DeleteComment(long repId, long commentId);
        ReviewCommentInfo EditComment(long repId, ReviewCommentInfo editedComment);

        /// <summary>
        /// Resolves a numeric object id within the given repository.
        /// </summary>
        ObjectInRepInfo GetObjectFromId(long repId, long objId);
    }
}
