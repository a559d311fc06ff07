using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds changesets based on a <see cref="Predicate"/>'s result on their parent ids.
    /// </summary>
    internal class FindByChangesetParentIdCondition : IFindCondition<ChangesetRow>
    {
        private Func<Int32, Boolean> mCsetParentIdCondition;

        /// <summary>
        /// Initializes a new instance of the FindByChangesetParentIdCondition class.
        /// </summary>
        /// <param name="csetParentIdCondition">Target condition function to verify parent ids against.</param>
        internal FindByChangesetParentIdCondition(Func<Int32, Boolean> csetParentIdCondition)
        {
            mCsetParentIdCondition = csetParentIdCondition;
        }

        /// <summary>
        /// Tells whether the current changeset matches the condition.
        /// Its parent id matches the condition.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the parent id of the current changeset matches the condition. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Unlike FindByChangesetParentId, this does not filter out state 2 rows or shelve
            // rows. The predicate receives every row's parent id.
            return mCsetParentIdCondition(current.ParentId);
        }
    }
}
