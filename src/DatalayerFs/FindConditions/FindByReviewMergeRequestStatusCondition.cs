/*
 * Filters review rows by merge-request status, casting the status to int before the
 * caller-supplied predicate sees it. Predicates must therefore compare against numeric values, not
 * the named status.
 */
using DatalayerFs.Serializers;
using System;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewMergeRequestStatusCondition : IFindCondition<ReviewRow>
    {
        internal FindByReviewMergeRequestStatusCondition(Func<int, bool> statusCondition)
        {
            mStatusCondition = statusCondition;
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            return mStatusCondition.Invoke((int)current.MergeRequestStatus);
        }

        Func<int, bool> mStatusCondition;
    }
}
