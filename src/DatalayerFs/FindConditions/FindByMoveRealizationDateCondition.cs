/*
 * Move realization filter that passes each row's raw Timestamp to the predicate, so the predicate
 * must compare ticks.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Moves whose time (ticks) passes the condition.
    /// </summary>
    internal class FindByMoveRealizationDateCondition : IFindCondition<MoveRealizationRow>
    {
        internal FindByMoveRealizationDateCondition(Func<long, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
        {
            // The stored value goes to the delegate unchanged; nothing is converted per row.
            return mCondition(current.Timestamp);
        }

        readonly Func<long, bool> mCondition;
    }
}
