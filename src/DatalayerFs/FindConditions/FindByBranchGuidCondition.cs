/*
 * Reads the branch Guid through BranchRow.GetGuid on the row passed by ref and hands it to a
 * caller-built Guid test. The class itself decides nothing about which Guids match.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Branches whose guid passes the condition.
    /// </summary>
    internal class FindByBranchGuidCondition : IFindCondition<BranchRow>
    {
        internal FindByBranchGuidCondition(Func<Guid, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mCondition(BranchRow.GetGuid(ref current));
        }

        readonly Func<Guid, bool> mCondition;
    }
}
