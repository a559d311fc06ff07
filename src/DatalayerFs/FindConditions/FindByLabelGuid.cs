/*
 * Label filter that builds a Guid from each row through LabelRow.GetGuid and passes it to the
 * predicate.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Labels whose guid passes the condition.
    /// </summary>
    internal class FindByLabelGuid : IFindCondition<LabelRow>
    {
        internal FindByLabelGuid(Func<Guid, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            // The row goes by ref, so the helper reads it in place without copying the struct.
            return mCondition(LabelRow.GetGuid(ref current));
        }

        readonly Func<Guid, bool> mCondition;
    }
}
