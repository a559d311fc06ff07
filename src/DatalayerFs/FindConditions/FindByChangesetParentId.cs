using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds changesets based on their parent ids.
    /// </summary>
    internal class FindByChangesetParentId : IFindCondition<ChangesetRow>
    {
        private int mTargetParentId;
        private bool mbIncludeShelves;

        /// <summary>
        /// Initializes a new instance of the FindByChangesetParentId class.
        /// </summary>
        /// <param name="parentId">Target parent id to search.</param>
        /// <param name="bIncludeShelves">Include or not shelves in the search.</param>
        internal FindByChangesetParentId(int parentId, bool bIncludeShelves)
        {
            mTargetParentId = parentId;
            mbIncludeShelves = bIncludeShelves;
        }

        /// <summary>
        /// Tells whether the current changeset matches the condition.
        /// It has that parent id as a parent.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True of the current changeset has the target parent id. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Rows in state 2 never match, whatever mbIncludeShelves says.
            if (current.ParentId != mTargetParentId || current.State == 2)
            {
                return false;
            }

            // Shelve rows carry negative changeset ids. Without mbIncludeShelves, only rows with
            // id zero or above match. State 0 rows are not excluded.
            return mbIncludeShelves || current.ChangesetId >= 0;
        }
    }
}
