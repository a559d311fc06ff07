/*
 * Matches review-user rows that pass three checks in order: the Type byte equals TYPE, Status cast
 * to int is in the statuses set, and UserId is in the user set. The byte comparison runs first,
 * and an empty set in either argument matches nothing.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    public class FindByReviewUserReviewerIdsAndStatuses : IFindCondition<ReviewUserRow>
    {
        public FindByReviewUserReviewerIdsAndStatuses(
            HashSet<int> userIds, HashSet<int> statuses)
        {
            mStatuses = statuses;
            mUserIds = userIds;
        }

        bool IFindCondition<ReviewUserRow>.Matches(ref ReviewUserRow current)
        {
            return current.Type == TYPE
                && mStatuses.Contains((int)current.Status)
                && mUserIds.Contains(current.UserId);
        }

        HashSet<int> mStatuses;
        HashSet<int> mUserIds;

        const byte TYPE = 0;
    }
}
