/*
 * Adapts a caller-supplied Guid predicate to review rows: Matches rebuilds a Guid from the row
 * through ReviewRow.GetGuid and returns whatever the predicate returns.
 */
using DatalayerFs.Serializers;

using System;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewGuidCondition : IFindCondition<ReviewRow>
    {
        internal FindByReviewGuidCondition(Func<Guid, bool> guidCondition)
        {
            mGuidCondition = guidCondition;
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            return mGuidCondition.Invoke(ReviewRow.GetGuid(ref current));
        }

        Func<Guid, bool> mGuidCondition;
    }
}
