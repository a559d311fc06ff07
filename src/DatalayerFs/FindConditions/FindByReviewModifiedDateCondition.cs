/*
 * Matches review rows by passing each row's ModifiedTimestamp, a long, to a caller-supplied
 * predicate, which alone decides the comparison and the range.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewModifiedDateCondition : IFindCondition<ReviewRow>
    {
        internal FindByReviewModifiedDateCondition(Func<long, bool> dateCondition)
        {
            mDateCondition = dateCondition;
        }

        public bool Matches(ref ReviewRow current)
        {
            return mDateCondition(current.ModifiedTimestamp);
        }

        Func<long, bool> mDateCondition;
    }
}
