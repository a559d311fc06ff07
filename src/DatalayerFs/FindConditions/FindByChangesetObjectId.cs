using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds a changeset based on its object id.
    /// </summary>
    internal class FindByChangesetObjectId : IFindCondition<ChangesetRow>
    {
        private int mTargetObjId;

        /// <summary>
        /// Initializes a new instance of the FindByChangesetObjectId class.
        /// </summary>
        /// <param name="id">Target object id of the changeset to search.</param>
        internal FindByChangesetObjectId(int id)
        {
            mTargetObjId = id;
        }

        /// <summary>
        /// Tells whether the current changeset matches the condition.
        /// It has that object id.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the current changeset has the target object id. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Only state 2 is excluded, so state 0 rows and shelves with this object id still
            // match. FindByChangesetGuids is stricter and requires state 1.
            return current.Id == mTargetObjId
                // Special case for shelves.
                // Ensure the condition is never met for incomplete shelves.
                // Otherwise it will be incorrectly returned as a dependency.
                && current.State != 2;
        }
    }
}
