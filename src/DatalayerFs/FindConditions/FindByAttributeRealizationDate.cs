/*
 * Filter over attribute realization rows that hands each row's Timestamp to a predicate supplied
 * by the caller.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByAttributeRealizationDate : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationDate(Func<long, bool> dateCondition)
        {
            mDateCondition = dateCondition;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            // The predicate sees only the raw long Timestamp, so any date range or comparison has
            // to be encoded by the caller.
            return mDateCondition(current.Timestamp);
        }

        Func<long, bool> mDateCondition;
    }
}
