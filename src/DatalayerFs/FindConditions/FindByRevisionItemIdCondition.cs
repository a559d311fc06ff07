/*
 * Matches revision rows by ItemId through a caller predicate, but only when ChangesetId is
 * non-negative, so rows with negative changeset ids never reach the predicate.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByRevisionItemIdCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionItemIdCondition(Func<int, bool> itemCondition)
        {
            mItemCondition = itemCondition;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return (current.ChangesetId >= 0) && mItemCondition(current.ItemId);
        }

        Func<int, bool> mItemCondition;
    }
}
