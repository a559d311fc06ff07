using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds changesets based on a <see cref="Predicate"/>'s result on their id.
    /// </summary>
    internal class FindByChangesetIdCondition : IFindCondition<ChangesetRow>
    {
        private Func<Int32, Boolean> mCsetIdCondition;

        /// <summary>
        /// Initializes a new instance of the FindByChangesetIdCondition class.
        /// </summary>
        /// <param name="csetIdCondition">Target condition function to verify ids against.</param>
        internal FindByChangesetIdCondition(Func<Int32, Boolean> csetIdCondition)
        {
            mCsetIdCondition = csetIdCondition;
        }

        /// <summary>
        /// Tells whether the current changeset matches the condition.
        /// Its id matches the condition.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the id of the current changeset matches the condition. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // The predicate sees the raw stored id, so shelves reach it as negative values.
            // FindByShelveIdCondition negates the id before testing it. No state filter is
            // applied.
            return mCsetIdCondition(current.ChangesetId);
        }
    }
}
