/*
 * Filters review rows by their integer Id, passing it to a caller-supplied predicate, so a row
 * matches exactly when that predicate returns true.
 */
using DatalayerFs.Serializers;
using System;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewIdCondition : IFindCondition<ReviewRow>
    {
        internal FindByReviewIdCondition(Func<int, bool> idCondition)
        {
            mIdCondition = idCondition;
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            return mIdCondition.Invoke(current.Id);
        }

        Func<int, bool> mIdCondition;
    }
}
