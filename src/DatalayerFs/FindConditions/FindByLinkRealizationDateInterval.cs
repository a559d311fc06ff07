/*
 * Link realization filter that converts both bounds to ticks once, so testing a row takes two
 * integer comparisons.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Link realizations created between start and end, both included.
    /// </summary>
    internal class FindByLinkRealizationDateInterval : IFindCondition<LinkRealizationRow>
    {
        internal FindByLinkRealizationDateInterval(DateTime start, DateTime end)
        {
            mStart = start.Ticks;
            mEnd = end.Ticks;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // Both bounds are inclusive. When start is after end, the condition is false for every
            // row.
            return current.Timestamp >= mStart && current.Timestamp <= mEnd;
        }

        readonly long mStart;
        readonly long mEnd;
    }
}
