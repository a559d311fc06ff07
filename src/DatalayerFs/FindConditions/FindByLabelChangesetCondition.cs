/*
 * Label filter that hands each row's changeset id to a predicate the caller supplies, so the rule
 * for matching lives wholly in that delegate.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Labels whose changeset number passes the condition.
    /// </summary>
    internal class FindByLabelChangesetCondition : IFindCondition<LabelRow>
    {
        internal FindByLabelChangesetCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            // The id is read straight from the row; no file is read for each label.
            return mCondition(current.ChangesetId);
        }

        readonly Func<int, bool> mCondition;
    }
}
