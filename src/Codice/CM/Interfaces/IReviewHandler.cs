/*
 * Declares per-repository create, edit and delete for reviews and review comments, plus object
 * lookup by numeric id. Create and edit return an info object, while delete takes only the id.
 */
using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IReviewHandler
    {
        ReviewInfo CreateReview(RepId repId, ReviewInfo rwInfo);
        void DeleteReview(RepId repId, long reviewId);
        ReviewInfo EditReview(RepId repId, ReviewInfo editedReview);

        ReviewCommentInfo CreateComment(RepId repId, ReviewCommentInfo commentInfo);
        void DeleteComment(RepId repId, long commentId);
        ReviewCommentInfo EditComment(RepId repId, ReviewCommentInfo editedComment);

        ObjectInRepInfo GetObjectFromId(RepId repId, long objId);
    }
}
