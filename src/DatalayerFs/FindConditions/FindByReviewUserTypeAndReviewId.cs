/*
 * Matches review-user rows of one review that have one user type. The UserType enum is narrowed to
 * a byte once in the constructor, so each row compares bytes directly.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewUserTypeAndReviewId : IFindCondition<ReviewUserRow>
    {
        internal FindByReviewUserTypeAndReviewId(
            int reviewId, ReviewUserRow.UserType type)
        {
            mReviewId = reviewId;
            mType = (byte)type;
        }

        bool IFindCondition<ReviewUserRow>.Matches(ref ReviewUserRow current)
        {
            return current.ReviewId == mReviewId
                && current.Type == mType;
        }

        int mReviewId;
        byte mType;
    }
}
