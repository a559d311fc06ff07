using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Selects the first changeset in the target branch.
    /// </summary>
    internal class SelectOldestChangesetInBranch : ISelectFunction<ChangesetRow>
    {
        private int mTargetBranch;

        /// <summary>
        /// Initializes a new instance of the SelectOldestChangesetInBranch class.
        /// </summary>
        /// <param name="branchId">Target branch to find the first changeset on.</param>
        internal SelectOldestChangesetInBranch(int branchId)
        {
            mTargetBranch = branchId;
        }

        /// <summary>
        /// Determines whether the given changeset is the next oldest changeset to the current result.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <param name="result">Current result changeset to which the given changeset should be older.</param>
        /// <returns>True if it is the oldest or the first changeset in the target branch; false otherwise.</returns>
        bool ISelectFunction<ChangesetRow>.IsSelected(ref ChangesetRow current, ref ChangesetRow result)
        {
            // Only complete rows (state 1) on the target branch compete.
            if (current.State != 1)
            {
                return false;
            }

            if (current.BranchId != mTargetBranch)
            {
                return false;
            }

            // An empty result means nothing is selected yet, so the first qualifying row becomes
            // the starting point.
            if (ChangesetRow.IsEmpty(ref result))
            {
                return true;
            }

            // The strict less-than keeps the earlier-scanned row when timestamps are equal. A
            // later candidate with a negative changeset id never replaces the result.
            return current.ChangesetId >= 0 && current.TimeStamp < result.TimeStamp;
        }
    }
}
