/*
 * Matches review comment rows whose ReviewId equals one given id. FindByReviewCommentReviewIds
 * does the same for several ids with a set lookup.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentReviewId :
        IFindCondition<ReviewCommentRow>
    {
        private readonly int mTargetReviewId;

        internal FindByReviewCommentReviewId(int reviewId)
        {
            mTargetReviewId = reviewId;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return current.ReviewId == mTargetReviewId;
        }
    }
}
