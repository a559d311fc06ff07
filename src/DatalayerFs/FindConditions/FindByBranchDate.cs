/*
 * Holds a caller-built test on long values and applies it to each branch row's Timestamp field.
 * Whoever builds the test decides entirely what kind of date comparison it makes.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Branches whose creation time (ticks) passes the condition.
    /// </summary>
    internal class FindByBranchDate : IFindCondition<BranchRow>
    {
        internal FindByBranchDate(Func<long, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mCondition(current.Timestamp);
        }

        readonly Func<long, bool> mCondition;
    }
}
