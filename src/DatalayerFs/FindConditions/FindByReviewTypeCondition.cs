/*
 * Matches review rows whose TargetType, cast to int, satisfies a caller-supplied predicate, so
 * generic integer conditions can apply to the enum.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewTypeCondition : IFindCondition<ReviewRow>
    {
        internal FindByReviewTypeCondition(Func<int, bool> typeCondition)
        {
            mTypeCondition = typeCondition;
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            return mTypeCondition((int)current.TargetType);
        }

        Func<int, bool> mTypeCondition;
    }
}
