/*
 * Matches review rows by handing each row's TargetId to a caller-supplied integer predicate, which
 * alone decides whether the row is kept.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewTargetCondition : IFindCondition<ReviewRow>
    {
        internal FindByReviewTargetCondition(Func<int, bool> targetCondition)
        {
            mTargetCondition = targetCondition;
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            return mTargetCondition(current.TargetId);
        }

        Func<int, bool> mTargetCondition;
    }
}
