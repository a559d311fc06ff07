/*
 * Label filter that turns both bounds into ticks once, so testing a row takes two integer
 * comparisons on its Timestamp.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Labels created between start and end, both included.
    /// </summary>
    internal class FindByLabelDateInterval : IFindCondition<LabelRow>
    {
        internal FindByLabelDateInterval(DateTime start, DateTime end)
        {
            mStart = start.Ticks;
            mEnd = end.Ticks;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            // Both ends are inclusive. If start is later than end, no row can match.
            return current.Timestamp >= mStart && current.Timestamp <= mEnd;
        }

        readonly long mStart;
        readonly long mEnd;
    }
}
