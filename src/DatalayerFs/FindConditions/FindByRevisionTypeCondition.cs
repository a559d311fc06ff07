/*
 * Filters revision rows by type, casting Type to int before calling the caller-supplied predicate,
 * so the predicate receives the numeric value and alone decides the match.
 */
using DatalayerFs.Serializers;
using System;

namespace DatalayerFs.FindConditions
{
    internal class FindByRevisionTypeCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionTypeCondition(Func<int, bool> typeCondition)
        {
            mTypeCondition = typeCondition;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return mTypeCondition.Invoke((int)current.Type);
        }

        Func<int, bool> mTypeCondition;
    }
}
