/*
 * Branch filter that passes each row's ParentId to a caller-supplied delegate; the builder uses it
 * for BranchParent predicates with an int condition.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByBranchParentCondition : IFindCondition<BranchRow>
    {
        internal FindByBranchParentCondition(Func<int, bool> parentCondition)
        {
            mParentCondition = parentCondition;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mParentCondition(current.ParentId);
        }

        readonly Func<int, bool> mParentCondition;
    }
}
