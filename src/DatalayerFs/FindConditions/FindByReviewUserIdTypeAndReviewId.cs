/*
 * Matches a review-user row only when its UserId, ReviewId and Type byte all equal the values
 * given at construction. All three are readonly, so an instance's target never changes.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewUserIdTypeAndReviewId : IFindCondition<ReviewUserRow>
    {
        internal FindByReviewUserIdTypeAndReviewId(int userId, byte userType, int reviewId)
        {
            mUserId = userId;
            mUserType = userType;
            mReviewId = reviewId;
        }

        bool IFindCondition<ReviewUserRow>.Matches(ref ReviewUserRow current)
        {
            return current.UserId == mUserId &&
                   current.ReviewId == mReviewId &&
                   current.Type == mUserType;
        }

        readonly int mUserId;
        readonly byte mUserType;
        readonly int mReviewId;
    }
}
