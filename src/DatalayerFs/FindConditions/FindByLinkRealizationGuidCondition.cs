/*
 * Link realization filter that builds a Guid from each row through LinkRealizationRow.GetGuid and
 * hands it to the predicate.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Link realizations whose guid passes the condition.
    /// </summary>
    internal class FindByLinkRealizationGuidCondition : IFindCondition<LinkRealizationRow>
    {
        internal FindByLinkRealizationGuidCondition(Func<Guid, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
        {
            // Passing the row by ref lets the helper read it in place without copying the struct.
            return mCondition(LinkRealizationRow.GetGuid(ref current));
        }

        readonly Func<Guid, bool> mCondition;
    }
}
