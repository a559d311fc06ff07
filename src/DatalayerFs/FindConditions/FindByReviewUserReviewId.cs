/*
 * Matches every review-user row of one review by exact ReviewId equality, whatever the row's user,
 * type or status.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    public class FindByReviewUserReviewId : IFindCondition<ReviewUserRow>
    {
        public FindByReviewUserReviewId(int reviewId)
        {
            mReviewId = reviewId;
        }

        bool IFindCondition<ReviewUserRow>.Matches(ref ReviewUserRow current)
        {
            return current.ReviewId == mReviewId;
        }

        int mReviewId;
    }
}
