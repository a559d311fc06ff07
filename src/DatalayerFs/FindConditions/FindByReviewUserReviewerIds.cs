/*
 * Matches review-user rows whose Type byte equals the TYPE constant and whose UserId is in the
 * given set. An empty set matches nothing.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewUserReviewerIds : IFindCondition<ReviewUserRow>
    {
        internal FindByReviewUserReviewerIds(HashSet<int> userIds)
        {
            mUserIds = userIds;
        }

        bool IFindCondition<ReviewUserRow>.Matches(ref ReviewUserRow current)
        {
            return current.Type == TYPE
                && mUserIds.Contains(current.UserId);
        }

        HashSet<int> mUserIds;

        const byte TYPE = 0;
    }
}
