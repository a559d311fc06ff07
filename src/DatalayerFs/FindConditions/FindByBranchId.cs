/*
 * Keeps one object id and accepts a branch row only when its Id equals that id exactly. No other
 * field is read.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// The branch with the given object id.
    /// </summary>
    internal class FindByBranchId : IFindCondition<BranchRow>
    {
        internal FindByBranchId(int value)
        {
            mValue = value;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return current.Id == mValue;
        }

        readonly int mValue;
    }
}
