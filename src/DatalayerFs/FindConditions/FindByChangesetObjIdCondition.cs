using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds changesets based on a <see cref="Predicate"/>'s result on their object ids.
    /// </summary>
    internal class FindByChangesetObjIdCondition : IFindCondition<ChangesetRow>
    {
        private Func<Int32, Boolean> mCsetObjIdCondition;

        /// <summary>
        /// Initializes a new instance of the FindByChangesetObjIdCondition class.
        /// </summary>
        /// <param name="csetObjIdCondition">Target condition function to verify object ids against.</param>
        internal FindByChangesetObjIdCondition(Func<Int32, Boolean> csetObjIdCondition)
        {
            mCsetObjIdCondition = csetObjIdCondition;
        }

        /// <summary>
        /// Tells whether the current changeset matches the condition.
        /// Its object id matches the condition.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the object id of the current changeset matches the condition. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // This matches on the object id (Id), not the changeset number. No state filter is
            // applied, so incomplete rows and shelves reach the predicate.
            return mCsetObjIdCondition(current.Id);
        }
    }
}
