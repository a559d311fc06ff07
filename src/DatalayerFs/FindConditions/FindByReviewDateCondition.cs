/*
 * Filters review rows by passing each row's Timestamp to a predicate supplied by the caller; a row
 * matches whenever that predicate returns true.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByReviewDateCondition : IFindCondition<ReviewRow>
    {
        internal FindByReviewDateCondition(Func<long, bool> dateCondition)
        {
            mDateCondition = dateCondition;
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            // The raw long timestamp is passed on unconverted.
            return mDateCondition(current.Timestamp);
        }

        Func<long, bool> mDateCondition;
    }
}
