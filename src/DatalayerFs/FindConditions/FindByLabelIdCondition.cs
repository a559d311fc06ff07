/*
 * Label filter that hands each row's object id to a predicate, for tests a fixed id set can't
 * express.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Labels whose object id passes the condition.
    /// </summary>
    internal class FindByLabelIdCondition : IFindCondition<LabelRow>
    {
        internal FindByLabelIdCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            // Only the id is passed; the predicate never sees the rest of the row.
            return mCondition(current.Id);
        }

        readonly Func<int, bool> mCondition;
    }
}
