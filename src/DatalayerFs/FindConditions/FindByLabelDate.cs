/*
 * Label filter that passes each row's raw Timestamp to the predicate, so the predicate must
 * compare ticks, not DateTime values.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Labels whose creation time (ticks) passes the condition.
    /// </summary>
    internal class FindByLabelDate : IFindCondition<LabelRow>
    {
        internal FindByLabelDate(Func<long, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            // No conversion happens per row; the predicate sees the stored number as is.
            return mCondition(current.Timestamp);
        }

        readonly Func<long, bool> mCondition;
    }
}
