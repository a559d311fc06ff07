/*
 * Filters revision rows by their integer Id, passing it to a caller-supplied predicate, so a row
 * matches exactly when that predicate returns true.
 */
using DatalayerFs.Serializers;

using System;

namespace DatalayerFs.FindConditions
{
    internal class FindByRevisionIdCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionIdCondition(Func<int, bool> idCondition)
        {
            mIdCondition = idCondition;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return mIdCondition.Invoke(current.Id);
        }

        Func<int, bool> mIdCondition;
    }
}
