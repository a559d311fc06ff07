/*
 * Matches review-user rows whose ReviewId and UserId both equal the constructor values. The row's
 * Type is not checked, so a user matches whatever its type.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    public class FindByReviewUserReviewAndUserId : IFindCondition<ReviewUserRow>
    {
        public FindByReviewUserReviewAndUserId(int reviewId, int userId)
        {
            mReviewId = reviewId;
            mUserId = userId;
        }

        bool IFindCondition<ReviewUserRow>.Matches(ref ReviewUserRow current)
        {
            return current.ReviewId == mReviewId
                && current.UserId == mUserId;
        }

        int mReviewId;
        int mUserId;
    }
}
