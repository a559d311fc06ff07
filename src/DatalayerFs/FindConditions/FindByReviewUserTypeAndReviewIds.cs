/*
 * Matches review-user rows of one user type whose ReviewId is in a set, so a single scan covers
 * many reviews. The type byte is checked before the set lookup.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewUserTypeAndReviewIds : IFindCondition<ReviewUserRow>
    {
        internal FindByReviewUserTypeAndReviewIds(
            HashSet<int> reviewIds, ReviewUserRow.UserType type)
        {
            mReviewIds = reviewIds;
            mType = (byte)type;
        }

        bool IFindCondition<ReviewUserRow>.Matches(ref ReviewUserRow current)
        {
            return current.Type == mType
                && mReviewIds.Contains(current.ReviewId);
        }

        HashSet<int> mReviewIds;
        byte mType;
    }
}
