/*
 * Matches review rows whose Status, converted to int, satisfies a caller-supplied predicate, so
 * the enum is tested through its integer code.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewStatusCondition : IFindCondition<ReviewRow>
    {
        internal FindByReviewStatusCondition(Func<int, bool> statusCondition)
        {
            mStatusCondition = statusCondition;
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            return mStatusCondition((int)current.Status);
        }

        Func<int, bool> mStatusCondition;
    }
}
