using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds changesets based on their branch id.
    /// </summary>
    internal class FindByChangesetBranchId : IFindCondition<ChangesetRow>
    {
        private bool mbOnlyComplete;
        private int mTargetBranchId;

        /// <summary>
        /// Initializes a new instance of the FindByChangesetBranchId class.
        /// </summary>
        /// <param name="brId">Target branch id to search.</param>
        /// <param name="bOnlyComplete">Filter by complete changesets or not.</param>
        internal FindByChangesetBranchId(int brId, bool bOnlyComplete)
        {
            mbOnlyComplete = bOnlyComplete;
            mTargetBranchId = brId;
        }

        /// <summary>
        /// Tells whether the current changeset matches the condition.
        /// It has that branch id.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the current changeset has the target branch id. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Branch is checked first, so rows on other branches never reach the state rules.
            if (current.BranchId != mTargetBranchId)
            {
                return false;
            }

            if (current.State == 1)
            {
                return true;
            }

            // State 2 never matches. State 0 matches only when mbOnlyComplete is false. Passing -1
            // as brId targets shelves, which FindOnlyShelves identifies by branch -1.
            return !mbOnlyComplete && current.State == 0; //PartiallyFinished objects are TemporalChangesets
        }
    }
}
