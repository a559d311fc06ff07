using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds complete changesets.
    /// </summary>
    internal class FindOnlyCompleteChangesets : IFindCondition<ChangesetRow>
    {
        private bool mbIncludeShelves;

        /// <summary>
        /// Initializes a new instance of the FindOnlyCompleteChangesets class.
        /// </summary>
        /// <param name="bIncludeShelves">Includes or not shelves in the search.</param>
        internal FindOnlyCompleteChangesets(bool bIncludeShelves)
        {
            mbIncludeShelves = bIncludeShelves;
        }

        /// <summary>
        /// Verifies the current changeset is complete and whether it's a shelve or not.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if it meets the criteria. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Branch -1 marks a shelve row, as in FindOnlyShelves. With mbIncludeShelves false,
            // complete shelves are dropped. Rows not in state 1 never match either way.
            return current.State == 1 &&
                (mbIncludeShelves || current.BranchId != -1);
        }
    }
}
