using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds changesets based on a <see cref="Predicate"/>'s result on their shelve ids.
    /// </summary>
    internal class FindByShelveIdCondition : IFindCondition<ChangesetRow>
    {
        private Func<Int32, Boolean> mCsetIdCondition;

        /// <summary>
        /// Initializes a new instance of the FindByShelveIdCondition class.
        /// </summary>
        /// <param name="csetIdCondition">Target condition function to verify shelve ids against.</param>
        internal FindByShelveIdCondition(Func<Int32, Boolean> csetIdCondition)
        {
            mCsetIdCondition = csetIdCondition;
        }

        /// <summary>
        /// Tells whether the current changeset matches the condition.
        /// Its shelve id matches the condition.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the shelve id of the current changeset  matches the condition. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Shelve rows store their id negated, so the predicate receives the shelve id. For
            // example, a stored changeset id of -7 is tested as 7, and regular changesets arrive
            // as negative values.
            return mCsetIdCondition(-current.ChangesetId);
        }
    }
}
