/*
 * Link realization filter that passes each row's raw Timestamp to the predicate, so the predicate
 * must work in ticks.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Link realizations whose creation time (ticks) passes the condition.
    /// </summary>
    internal class FindByLinkRealizationDateCondition : IFindCondition<LinkRealizationRow>
    {
        internal FindByLinkRealizationDateCondition(Func<long, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // Nothing is converted per row; the stored value goes to the delegate unchanged.
            return mCondition(current.Timestamp);
        }

        readonly Func<long, bool> mCondition;
    }
}
