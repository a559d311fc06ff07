using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds a changeset by primary key.
    /// </summary>
    public class FindByChangesetId : IFindCondition<ChangesetRow>
    {
        private int mTargetCsetId;

        /// <summary>
        /// Initializes a new instance of the FindByChangesetId class.
        /// </summary>
        /// <param name="id">Primary key value of the changeset to search.</param>
        public FindByChangesetId(int id)
        {
            mTargetCsetId = id;
        }

        /// <summary>
        /// Tells whether the current changeset matches the condition.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the current changeset is the one with the target primary key. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Only state 2 is excluded, so partially finished rows (state 0) still match the id. A
            // negative target id can match a shelve row, whose id is stored negated.
            return current.ChangesetId == mTargetCsetId
                // Special case for shelves.
                // Ensure the condition is never met for incomplete shelves.
                // Otherwise it will be incorrectly returned as a dependency.
                && current.State != 2;
        }
    }
}
