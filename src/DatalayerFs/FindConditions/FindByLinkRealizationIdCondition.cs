/*
 * Link realization filter that hands each row's object id to a predicate, for tests that a fixed
 * id set can't express.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Link realizations whose object id passes the condition.
    /// </summary>
    internal class FindByLinkRealizationIdCondition : IFindCondition<LinkRealizationRow>
    {
        internal FindByLinkRealizationIdCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // The predicate sees only the id, never the rest of the row.
            return mCondition(current.Id);
        }

        readonly Func<int, bool> mCondition;
    }
}
