using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds changesets based on a <see cref="Predicate"/>'s result on their branch ids.
    /// </summary>
    internal class FindByChangesetBranchIdCondition : IFindCondition<ChangesetRow>
    {
        private Func<Int32, Boolean> mCsetBranchIdCondition;

        /// <summary>
        /// Initializes a new instance of the FindByChangesetBranchIdCondition class.
        /// </summary>
        /// <param name="csetBranchIdCondition">Target condition function to verify branch ids against.</param>
        internal FindByChangesetBranchIdCondition(Func<Int32, Boolean> csetBranchIdCondition)
        {
            mCsetBranchIdCondition = csetBranchIdCondition;
        }

        /// <summary>
        /// Tells whether the current changeset matches the condition.
        /// Its branch id matches the condition.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the branch id of the current changeset matches the condition. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // No state or shelve filter is applied here. Rows in any state, including shelves on
            // branch -1, reach the predicate; completeness comes only from a global condition.
            return mCsetBranchIdCondition(current.BranchId);
        }
    }
}
