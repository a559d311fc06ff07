/*
 * Filters review rows by the branch that their merge targets, handing MergeDestinationBranchId to
 * a caller-supplied integer predicate. Any range, set or equality test the caller supplies decides
 * the match.
 */
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;
using System;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewMergeDestinationBranchCondition : IFindCondition<ReviewRow>
    {
        internal FindByReviewMergeDestinationBranchCondition(
            Func<int, bool> branchIdCondition)
        {
            mBranchIdCondition = branchIdCondition;
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            return mBranchIdCondition.Invoke(current.MergeDestinationBranchId);
        }

        Func<int, bool> mBranchIdCondition;
    }
}
