/*
 * Wraps a caller-built integer test and applies it to each row's AttributeId, so comparisons other
 * than equality need no extra class. AttributeRealizationFindConditionBuilder uses it for the
 * AttributeType field.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Values whose attribute id passes the condition.
    /// </summary>
    internal class FindByAttributeRealizationAttrIdCondition : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationAttrIdCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return mCondition(current.AttributeId);
        }

        readonly Func<int, bool> mCondition;
    }
}
