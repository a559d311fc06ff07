/*
 * Runs a caller-built integer test on each branch row's Id, so range or other comparisons work
 * without a class for each operator.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Branches whose object id passes the condition.
    /// </summary>
    internal class FindByBranchIdCondition : IFindCondition<BranchRow>
    {
        internal FindByBranchIdCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mCondition(current.Id);
        }

        readonly Func<int, bool> mCondition;
    }
}
