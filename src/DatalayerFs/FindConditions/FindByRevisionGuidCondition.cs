/*
 * Adapts a caller-supplied Guid predicate to revision rows: Matches rebuilds a Guid from the row
 * with RevisionRow.GetGuid and returns the predicate's result.
 */
using DatalayerFs.Serializers;

using System;

namespace DatalayerFs.FindConditions
{
    internal class FindByRevisionGuidCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionGuidCondition(Func<Guid, bool> guidCondition)
        {
            mGuidCondition = guidCondition;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return mGuidCondition.Invoke(RevisionRow.GetGuid(ref current));
        }

        Func<Guid, bool> mGuidCondition;
    }
}
